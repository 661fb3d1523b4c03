using System;
using System.Net;

namespace LibServer
{
    class MyHTTP
    {
        /// <summary>
        /// True when the system's proxy settings can be read.
        /// </summary>
        public static bool CanGetDefaultProxy()
        {
            try
            {
                return WebRequest.GetSystemWebProxy() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The system's proxy for url when autoDetect is set (a proxy without address when the
        /// system bypasses url), else host:port; credentials are the default user's or user and
        /// password when one is given.
        /// </summary>
        public static WebProxy GetProxy(string url, bool autoDetect, string host, int port, bool useDefaultUser, string user, string password)
        {
            WebProxy proxy;
            if (autoDetect)
            {
                IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                Uri uri = new Uri(url);
                proxy = systemProxy.IsBypassed(uri) ? new WebProxy() : new WebProxy(systemProxy.GetProxy(uri));
            }
            else
            {
                proxy = new WebProxy(host, port);
            }

            if (useDefaultUser)
                proxy.UseDefaultCredentials = true;
            else if (!String.IsNullOrEmpty(user))
                proxy.Credentials = new NetworkCredential(user, password);

            return proxy;
        }
    }
}
