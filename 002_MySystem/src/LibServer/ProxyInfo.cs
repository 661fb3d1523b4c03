namespace LibServer
{
    /// <summary>
    /// Proxy settings as kept in the proxy settings file; a new one means a direct connection.
    /// </summary>
    public class ProxyInfo
    {
        public bool useProxy = false;
        public bool autoDetectProxy = false;
        public string proxyHost = "";
        public int proxyPort = 0;
        public bool useDefaultUser = false;
        public string proxyUser = "";
        public string proxyPassword = "";
    }
}
