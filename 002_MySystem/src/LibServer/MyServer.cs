/*
 * Sends HTTP requests to a server with retries, picks a proxy from a proxy settings file, and
 * probes whether a server can be reached. MyServer is the public entry point: each of its methods
 * checks the URL and that the machine has an IP address, then hands off to MyServerImp.
 * MyServerImp reads the proxy file through MyProxyXml, turns the settings into a WebProxy through
 * MyHTTP, and runs the request. Every request loop shares the static RetryCount, DefaultTimeout
 * and SleepTime. A failure whose message reads as a time-out gets a longer timeout and a growing
 * pause before the next try; other failures are retried at once. Failures are reported as a false
 * result plus a message built by ComposeExceptionMessage.
 */
using Microsoft.Win32;
using Gateway;
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace LibServer
{
    /// <summary>
    /// Static helpers with no instance state; the public static fields are shared by every call in
    /// the process, so changing them affects all requests that follow.
    /// </summary>
    class MyServerImp
    {
        /// <summary>
        /// Number of attempts per call, the first one included. Each loop increments its counter
        /// before it tries and stops once the counter reaches this value, so 3 gives three
        /// attempts, and 0 or less still gives one attempt because the loops are do-while.
        /// </summary>
        public static int RetryCount = 3;
        /// <summary>
        /// Base request timeout in milliseconds. After a time-out on attempt n, the next attempt
        /// uses DefaultTimeout * (n + 1): 50000, then 100000, then 150000.
        /// </summary>
        public static int DefaultTimeout = 50000;
        /// <summary>
        /// Pause in milliseconds before a retry, multiplied by the number of attempts made so far:
        /// 1234 ms after the first time-out, then 2468 ms after the second.
        /// </summary>
        private static int SleepTime = 1234;

        /// <summary>
        /// Turns an exception into a coded message through MyHttpResult.ComposeMessage, with a code
        /// that depends on the failure kind. DetectNetwork searches the result for "407" and
        /// "proxy", and the retry loops pass it to IsTimeoutMessage, so the shape of this text
        /// drives those decisions.
        /// </summary>
        public static String ComposeExceptionMessage(Exception ex)
        {
            //
            String errMsg = "";
            if (ex is WebException)
            {
                WebException webEx = (WebException)ex;
                // A ProtocolError means the server did answer with a non-success status, so the
                // response is present and its status code is used as the code.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    // The numeric HTTP status becomes the code: a 407 from a proxy gives "407",
                    // which is what DetectNetwork looks for.
                    errMsg = MyHttpResult.ComposeMessage(((int)((HttpWebResponse)webEx.Response).StatusCode).ToString(), ex.Message);
                }
                else
                {
                    // Other web failures are coded by their WebExceptionStatus number, padded to
                    // two digits, so a status of value 2 gives the suffix "02".
                    String statusDigits = String.Format("{0:D2}", (int)webEx.Status);
                    errMsg = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_WEBEXCEPTION + statusDigits, ex.Message);
                }
            }
            else
            {
                // IsSystemError may put its own text into errMsg. When it returns false, that out
                // value is replaced by the exception's own message.
                if (!MySystem.MyFramework.IsSystemError(ex.StackTrace, ex.Message, out errMsg))
                {
                    errMsg = ex.Message;
                }
                // Every failure that is not a web failure gets the same code, ERRPRE_EXCEPTION +
                // "01", whatever the exception type.
                errMsg = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_EXCEPTION + "01", errMsg);
            }
            return errMsg;
        }

        /// <summary>
        /// True when the error text tells of a time-out, a gateway's 504 among them.
        /// </summary>
        private static bool IsTimeoutMessage(String message)
        {
            // Only the phrases need the lower-cased copy. "504" is digits, so it is looked for in
            // the original text, and any occurrence of it counts.
            String lower = message.ToLower();
            return message.Contains("504") || lower.Contains("timeout") || lower.Contains("time out") || lower.Contains("time-out") || lower.Contains("timed out");
        }

        /// <summary>
        /// Normalises proxySetting in place through MyProxyXml.FormatProxyInfo, and the caller sees
        /// that change through ref. It returns null either when no proxy is wanted (message stays
        /// empty) or when auto-detection is unavailable (message set). Callers such as the
        /// proxy-file DetectNetwork overload tell these two cases apart by whether message is
        /// empty.
        /// </summary>
        public static WebProxy GetProxy(String serverUrl, ref ProxyInfo proxySetting, out String message)
        {
            message = "";

            // Format Proxy file
            MyProxyXml.FormatProxyInfo(ref proxySetting);

            //
            WebProxy proxy = null;
            // No proxy wanted: proxy stays null and message stays empty, so a request with no
            // Proxy set uses the default proxy of WebRequest.
            if (proxySetting.useProxy == false)
            {

            }
            else
            {
                // With auto-detection, the system proxy is asked for only after
                // MyHTTP.CanGetDefaultProxy confirms it can be read. The call that follows is the
                // same as in the manual branch.
                if (proxySetting.autoDetectProxy)
                {
                    //
                    if (MyHTTP.CanGetDefaultProxy())
                    {
                        proxy = MyHTTP.GetProxy(serverUrl, proxySetting.autoDetectProxy, proxySetting.proxyHost, proxySetting.proxyPort, proxySetting.useDefaultUser, proxySetting.proxyUser, proxySetting.proxyPassword);
                    }
                    else
                    {

                        // This is the only place where GetProxy reports a message.
                        message = "Unable to get proxy setting automatically.";
                        proxy = null;

                    }
                }
                else
                {
                    proxy = MyHTTP.GetProxy(serverUrl, proxySetting.autoDetectProxy, proxySetting.proxyHost, proxySetting.proxyPort, proxySetting.useDefaultUser, proxySetting.proxyUser, proxySetting.proxyPassword);

                }
            }
            return proxy;
        }

        /// <summary>
        /// Probes url with HEAD requests until one succeeds or the attempts run out. The result is
        /// true on a success status, or on 401 or 404, since either one shows the server was
        /// reached. A 407 stops the retries at once and leaves its code in message for
        /// DetectNetwork. The proxy is used as given and is not reassigned here.
        /// </summary>
        public static bool IsNetworkAvailable(String url, ref WebProxy proxy, out String message)
        {
            //
            message = "";

            //
            bool test = false;
            int sleepCount = 0;
            int timeOut = DefaultTimeout;

            //
            do
            {
                //
                message = "";
                test = false;
                sleepCount++;

                //
                try
                {
                    // A fresh request is built on each attempt, because a WebRequest cannot be
                    // sent twice.
                    WebRequest objReq = WebRequest.Create(url);
                    // you should pass objProxy thr' the Proxy Property
                    if (proxy != null)
                    {
                        objReq.Proxy = proxy;
                    }
                    // HEAD asks for status and headers only, so the probe does not download a
                    // body.
                    objReq.Method = "HEAD";
                    objReq.Timeout = timeOut;
                    HttpWebResponse resp = (HttpWebResponse)objReq.GetResponse();
                    resp.Close();
                    resp = null;
                    message = "";
                    test = true;
                }
                catch (WebException ex)
                {
                    message = ComposeExceptionMessage(ex);
                    // Non-success statuses arrive as a WebException with ProtocolError, and the
                    // status is read from the response attached to it.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                        // The error response is closed so its connection is released before any
                        // retry.
                        ex.Response.Close();
                        if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            // Pushing the counter past RetryCount makes both the retry check below
                            // and the loop condition false. The probe then ends with test false
                            // and the 407 message.
                            sleepCount = RetryCount + 1;
                        }
                        else if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.NotFound)
                        {
                            // 401 or 404 means the server answered, so the probe counts as reached
                            // and the message is cleared.
                            message = "";
                            test = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    message = ComposeExceptionMessage(ex);
                }
                // The pause and the longer timeout apply only when another attempt is coming and
                // the failure reads as a time-out. A refused connection, for example, is retried
                // at once with the same timeout.
                if (!test && sleepCount < RetryCount)
                {
                    if (IsTimeoutMessage(message))
                    {
                        // After attempt 1 times out, the next attempt waits 50000 * 2 = 100000 ms
                        // and the loop first sleeps 1234 ms.
                        timeOut = DefaultTimeout * (sleepCount + 1);
                        System.Threading.Thread.Sleep(SleepTime * sleepCount);
                    }
                }
            } while (!test && sleepCount < RetryCount);

            return test;
        }
        
        /// <summary>
        /// Decides whether serverUrl is reachable with the given proxy settings, switching a proxy
        /// on when needed. With useProxy false, a probe failure that mentions "407" or "proxy"
        /// (case-sensitive) sets proxySetting.useProxy to true in the caller's object, builds a
        /// proxy and probes again. On true, message is empty.
        /// </summary>
        public static bool DetectNetwork(String serverUrl, ref ProxyInfo proxySetting, out String message)
        {
            // This only detect the network for client side connecting to server side.
            // 1 - From local to server

            // 1. Check current network is available
            // 2. If no proxy is used, check whether it requires a proxy or not
            // 2.1 If it requires a proxy (407), then use proxy

            WebProxy proxy = null;
            message = "";

            // Validate the URL first
            if (!MyGatewayHelper.IsValidUrl(serverUrl))
            {
                // An invalid URL fails before any proxy lookup or network access.
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_EXCEPTION + "01", "Invalid server URL.");
                proxy = null;
                return false;
            }

            // Detect the network
            if (proxySetting.useProxy)
            {
                // useProxy is true here, so null means the proxy could not be obtained. The text
                // set by GetProxy is replaced with the coded message.
                if ((proxy = MyServerImp.GetProxy(serverUrl, ref proxySetting, out message)) == null)
                {
                    message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_EXCEPTION + "02", "Unable to get proxy setting.");
                    proxy = null;
                    return false;
                }
            }

            // When no proxy is configured, proxy is still null here and the probe goes through the
            // default proxy of WebRequest.
            bool bSuccessPingServer = MyServerImp.IsNetworkAvailable(serverUrl, ref proxy, out message);

            //
            if (bSuccessPingServer == false && message.Contains("407") == false && message.Contains("proxy") == false)
            {
                // A failure that has nothing to do with a proxy ends the detection; message keeps
                // the probe's error.
                proxy = null;
                return false;
            }
            else
            {
                if (proxySetting.useProxy == false)
                {
                    if (message.Contains("407") || message.Contains("proxy"))
                    {
                        //
                        String dontCareMessage = "";
                        // Reached only when the first probe failed with a proxy-related message
                        // and no proxy had been configured.
                        proxy = null;
                        // Because proxySetting is passed by ref, the caller's settings now ask for
                        // a proxy even when this method later returns false.
                        proxySetting.useProxy = true;
                        if ((proxy = MyServerImp.GetProxy(serverUrl, ref proxySetting, out dontCareMessage)) == null)
                        {
                            message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_EXCEPTION + "02", "Unable to get proxy setting.");
                            proxy = null;
                            return false;
                        }
                        // The second probe's message is dropped. If it fails, the caller gets the
                        // first probe's proxy-related message.
                        bSuccessPingServer = MyServerImp.IsNetworkAvailable(serverUrl, ref proxy, out dontCareMessage);
                        if (bSuccessPingServer == false)
                        {
                            proxy = null;
                            return false;
                        }
                    }
                }

                // A failure can only reach this point when a proxy was already configured and the
                // probe still got a proxy-related error, so the result is false.
                if (bSuccessPingServer == false && string.IsNullOrEmpty(message) == false)
                {
                    proxy = null;
                    return false;
                }
            }

            //
            message = "";
            return true;
        }

        public static bool DetectNetwork(String serverUrl, String proxyFile, out WebProxy proxy, out String message)
        {
            proxy = null;
            message = "";

            //
            ProxyInfo proxySetting = new ProxyInfo();
            // A missing or empty file name is not an error; the default settings are used.
            if (!String.IsNullOrEmpty(proxyFile) && File.Exists(proxyFile))
            {
                // Any message from Read is overwritten later by DetectNetwork or GetProxy.
                MyProxyXml.Read(proxyFile, out proxySetting, out message);
            }

            // Check server status, localhost does not need
            try
            {
                // A relative or malformed URL makes the Uri constructor throw, and the catch below
                // reports that as a false result with the exception's text.
                Uri uri = new Uri(serverUrl);
                if ((uri.Host != "localhost") && (uri.Host != "127.0.0.1"))
                {
                    if (DetectNetwork(serverUrl, ref proxySetting, out message) == false)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            //
            proxy = GetProxy(serverUrl, ref proxySetting, out message);
            // A null proxy with an empty message means no proxy is wanted, which still counts as
            // success.
            if (proxy == null && !String.IsNullOrEmpty(message))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Sends jsonStr with the given method and reads the reply as text, retrying up to
        /// RetryCount times. Unknown or empty methods become POST. jsonStr must not be null,
        /// because its UTF-8 encoding happens before the loop's try. Each attempt also sets
        /// ServicePointManager.SecurityProtocol to TLS 1.0, 1.1 and 1.2, and that setting applies
        /// to the whole process, including the other requests in this class.
        /// </summary>
        private static bool ServerAction(String action, String serverUrl, WebProxy proxy, String jsonStr, out String responseText, out String message)
        {
            // Reset responseText
            responseText = "";
            message = "";

            // Check the action
            if (String.IsNullOrEmpty(action))
            {
                action = "POST";
            }
            else
            {
                String actionUpper = action.ToUpper();
                if (actionUpper.CompareTo("GET") != 0 && actionUpper.CompareTo("POST") != 0 && actionUpper.CompareTo("PUT") != 0 && actionUpper.CompareTo("DELETE") != 0 && actionUpper.CompareTo("HEAD") != 0)
                {
                    action = "POST";
                }
            }

            //
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(jsonStr);

            //
            bool bRet = false;
            // The encoded body is computed once, before the loop, and the same bytes are sent on
            // every attempt.
            int sleepCount = 0;
            int timeOut = DefaultTimeout;
            do
            {
                //
                responseText = "";
                message = "";
                bRet = false;
                sleepCount++;

                //
                try
                {
                    //
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    //

                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverUrl);
                    // The method is upper-cased here, but the body decision below compares action
                    // as given.
                    httpWebRequest.Method = action.ToUpper();
                    if (proxy != null) httpWebRequest.Proxy = proxy;
                    // With write buffering off, the request length must be known before the body
                    // is written, which is why ContentLength is set before GetRequestStream.
                    httpWebRequest.AllowWriteStreamBuffering = false;
                    // Keep-alive is off, so each attempt opens its own connection.
                    httpWebRequest.KeepAlive = false;

                    //
                    httpWebRequest.Timeout = timeOut;
                    //

                    // Skip if it is GET
                    if (action != "GET" && action != "HEAD" && action != "DELETE")
                    {
                        // ContentLength counts encoded bytes, not characters: {"a":"é"} has 9
                        // characters but 10 UTF-8 bytes.
                        httpWebRequest.ContentLength = bytes.Length;
                        httpWebRequest.ContentType = "application/json";
                        //
                        using (Stream stream = httpWebRequest.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush();
                        }
                    }
                    //
                    using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        // A non-success status never gets here; GetResponse throws a WebException,
                        // which becomes message.
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            responseText = streamReader.ReadToEnd();
                        }
                    }

                    //
                    message = "";
                    bRet = true;
                }
                catch (WebException ex)
                {
                    message = ComposeExceptionMessage(ex);
                    bRet = false;
                }
                catch (Exception ex)
                {
                    message = ComposeExceptionMessage(ex);
                    bRet = false;
                }
                // The same time-out backoff as the other loops: the timeout grows and the pause
                // lengthens only for time-out-like failures.
                if (!bRet && sleepCount < RetryCount)
                {
                    if (IsTimeoutMessage(message))
                    {
                        timeOut = DefaultTimeout * (sleepCount + 1);
                        System.Threading.Thread.Sleep(SleepTime * sleepCount);
                    }
                }

            } while (!bRet && sleepCount < RetryCount);

            //
            return bRet;
        }
        /// <summary>
        /// Same flow as ServerAction, except the body is streamed from the file at filepath, with
        /// ContentLength taken from the file's size. It does not set SecurityProtocol itself. A
        /// missing file throws inside the try, so it fails on every attempt without pausing and
        /// returns false with the composed message.
        /// </summary>
        private static bool ServerFileAction(String action, String serverUrl, WebProxy proxy, String filepath, out String responseText, out String message)
        {
            //
            // Reset responseText
            responseText = "";
            message = "";

            // Check the action
            if (String.IsNullOrEmpty(action))
            {
                action = "POST";
            }
            else
            {
                String actionUpper = action.ToUpper();
                if (actionUpper.CompareTo("GET") != 0 && actionUpper.CompareTo("POST") != 0 && actionUpper.CompareTo("PUT") != 0 && actionUpper.CompareTo("DELETE") != 0 && actionUpper.CompareTo("HEAD") != 0)
                {
                    action = "POST";
                }
            }

            //
            bool bRet = false;
            int sleepCount = 0;
            int timeOut = DefaultTimeout;
            do
            {
                //
                responseText = "";
                message = "";
                bRet = false;
                sleepCount++;

                //
                try
                {
                    //
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(serverUrl);
                    httpWebRequest.Method = action.ToUpper();
                    if (proxy != null) httpWebRequest.Proxy = proxy;
                    httpWebRequest.AllowWriteStreamBuffering = false;
                    httpWebRequest.KeepAlive = false;
                    
                    //
                    httpWebRequest.Timeout = timeOut;
                    //

                    // Skip if it is GET
                    if (action != "GET" && action != "HEAD" && action != "DELETE")
                    {
                        //
                        httpWebRequest.ContentLength = new System.IO.FileInfo(filepath).Length;

                        //
                        int length = 0;
                        // The file is reopened on each attempt and sent in 1024-byte chunks from
                        // its start: a 2500-byte file goes out as 1024, 1024 and 452 bytes.
                        byte[] buffer = new byte[1024];
                        using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                        {
                            //
                            using (Stream requestStream = httpWebRequest.GetRequestStream())
                            {
                                // 读取文件流的长度
                                while ((length = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    requestStream.Write(buffer, 0, length);
                                    requestStream.Flush();
                                }
                                requestStream.Close();
                                fileStream.Close();
                            }
                        }
                    }
                    //
                    using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            responseText = streamReader.ReadToEnd();
                        }
                    }

                    //
                    message = "";
                    bRet = true;

                }
                catch (WebException ex)
                {
                    message = ComposeExceptionMessage(ex);
                    bRet = false;
                }
                catch (Exception ex)
                {
                    message = ComposeExceptionMessage(ex);
                    bRet = false;
                }
                if (!bRet && sleepCount < RetryCount)
                {
                    // Time-out-like failures lengthen the next timeout and pause, as in the other
                    // loops.
                    if (IsTimeoutMessage(message))
                    {
                        timeOut = DefaultTimeout * (sleepCount + 1);
                        System.Threading.Thread.Sleep(SleepTime * sleepCount);
                    }
                }

            } while (!bRet && sleepCount < RetryCount);

            return bRet;
        }

        private static bool PostToServer(String action, String serverUrl, WebProxy proxy, String jsonStr, out String responseText, out String message)
        {
            // Thin pass-through; the method string decides whether jsonStr is sent as a body.
            return ServerAction(action, serverUrl, proxy, jsonStr, out responseText, out message);
        }

        private static bool PutFileToServer(String action, String serverUrl, WebProxy proxy, String filepath, out String responseText, out String message)
        {
            return ServerFileAction(action, serverUrl, proxy, filepath, out responseText, out message);
        }

        /// <summary>
        /// The proxy that proxyFile sets for serverUrl, or null when it sets none, and the request
        /// then takes the system's proxy.
        /// </summary>
        private static WebProxy GetProxy(String serverUrl, String proxyFile)
        {
            ProxyInfo proxySetting;
            String message;
            // The read message is discarded, because GetProxy resets message. Whatever Read leaves
            // in proxySetting is then normalised and used.
            MyProxyXml.Read(proxyFile, out proxySetting, out message);
            return GetProxy(serverUrl, ref proxySetting, out message);
        }

        public static bool PostToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            // Reset responseText
            responseText = "";
            message = "";

            // The proxy is resolved from the file on every call; nothing is cached between calls.
            WebProxy proxy = GetProxy(serverUrl, proxyFile);
            return MyServerImp.PostToServer("POST", serverUrl, proxy, jsonStr, out responseText, out message);
        }

        public static bool GetToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            // Reset responseText
            responseText = "";
            message = "";

            WebProxy proxy = GetProxy(serverUrl, proxyFile);
            // Sent as GET, so jsonStr is encoded but not written to the request, yet it must still
            // be non-null.
            return MyServerImp.PostToServer("GET", serverUrl, proxy, jsonStr, out responseText, out message);
        }

        private static bool PutToServer(String serverUrl, WebProxy proxy, String jsonStr, out String responseText, out String message)
        {
            return ServerAction("PUT", serverUrl, proxy, jsonStr, out responseText, out message);
        }
        
        public static bool PutToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            // Reset responseText
            responseText = "";
            message = "";

            WebProxy proxy = GetProxy(serverUrl, proxyFile);
            // Routes to ServerAction with "PUT", so jsonStr is sent as the JSON body.
            return PutToServer(serverUrl, proxy, jsonStr, out responseText, out message);
        }

        public static bool PutFileToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            // Reset responseText
            responseText = "";
            message = "";

            WebProxy proxy = GetProxy(serverUrl, proxyFile);
            // The jsonStr argument is handed on as the path of the file whose contents are
            // uploaded.
            return PutFileToServer("PUT", serverUrl, proxy, jsonStr, out responseText, out message);
        }

        /// <summary>
        /// True only when the text parses as a JSON object. Null or empty text is false, and so is
        /// a valid JSON array such as [1], because JObject.Parse needs an object.
        /// </summary>
        public static bool IsValidJson(String jsonStr)
        {
            if (String.IsNullOrEmpty(jsonStr))
            {
                return false;
            }
            try
            {
                // Environment.NewLine sequences are removed before parsing; other line breaks are
                // left to the parser.
                jsonStr = jsonStr.Replace(Environment.NewLine, "");
                Newtonsoft.Json.Linq.JObject o = Newtonsoft.Json.Linq.JObject.Parse(jsonStr);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// GETs requestUriString and returns the body text, with the same retry and time-out
        /// backoff as the other loops. One catch covers web and other exceptions alike.
        /// </summary>
        public static bool GetHttpTextResponse(String requestUriString, IWebProxy proxy, out String httpResponsText, out String message)
        {

            message = "";
            httpResponsText = "";

            //
            bool bRet = false;
            int sleepCount = 0;
            int timeOut = DefaultTimeout;
            do
            {
                //
                message = "";
                bRet = false;
                sleepCount++;

                //
                try
                {
                    HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(requestUriString);
                    if (proxy != null) myReq.Proxy = proxy;
                    myReq.Method = "GET";
                    myReq.Timeout = timeOut;
                    // Any non-success status throws out of GetResponse, so text is only read from
                    // a success response.
                    using (StreamReader streamReader = new StreamReader(((HttpWebResponse)(myReq.GetResponse())).GetResponseStream()))
                    {
                        httpResponsText = streamReader.ReadToEnd();
                    }

                    message = "";
                    bRet = true;
                }
                catch (Exception ex)
                {
                    // Clears any text from a failed attempt, so a false result always comes with
                    // empty text.
                    httpResponsText = "";
                    message = ComposeExceptionMessage(ex);
                    bRet = false;
                }
                if (!bRet && sleepCount < RetryCount)
                {
                    if (IsTimeoutMessage(message))
                    {
                        timeOut = DefaultTimeout * (sleepCount + 1);
                        System.Threading.Thread.Sleep(SleepTime * sleepCount);
                    }
                }
            } while (!bRet && sleepCount < RetryCount);

            return bRet;
        }

        public static bool GetInformation(String serverUrl, String proxyFile, out String updateInfoStr, out String message)
        {
            //
            updateInfoStr = "";
            message = "";

            WebProxy proxy = GetProxy(serverUrl, proxyFile);
            // The body is returned as the text in updateInfoStr.
            return MyServerImp.GetHttpTextResponse(serverUrl, proxy, out updateInfoStr, out message);
        }

        /// <summary>
        /// Downloads serverFileUrl into file through WebClient, retrying up to RetryCount times.
        /// Unlike the other loops, no timeout is set or raised: a time-out only adds the growing
        /// pause before the next try.
        /// </summary>
        private static bool DownloadFile(String serverFileUrl, WebProxy proxy, String file, out String message)
        {
            message = "";

            //
            bool bRet = false;
            int sleepCount = 0;
            do
            {
                //
                message = "";
                bRet = false;
                sleepCount++;

                try
                {
                    // To download the files
                    using (WebClient webClient = new WebClient())
                    {
                        if (proxy != null) webClient.Proxy = proxy;
                        webClient.DownloadFile(serverFileUrl, file);
                    }
                    //
                    message = "";
                    bRet = true;
                    // Success leaves the method at once, so the loop condition only matters after
                    // a failure.
                    return true;
                }
                catch (Exception ex)
                {
                    message = ComposeExceptionMessage(ex);
                }
                if (!bRet && sleepCount < RetryCount)
                {
                    if (IsTimeoutMessage(message))
                    {
                        System.Threading.Thread.Sleep(SleepTime * sleepCount);
                    }
                }

            } while (!bRet && sleepCount < RetryCount);

            return bRet;

        }

        public static bool DownloadFile(String serverFileUrl, String proxyFile, String newDownloadFile, out String message)
        {
            message = "";

            WebProxy proxy = GetProxy(serverFileUrl, proxyFile);
            // The proxy is resolved from the file on each call, as for the other requests.
            return MyServerImp.DownloadFile(serverFileUrl, proxy, newDownloadFile, out message);
        }      
    }

    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------

    public class MyServer
    {
        /// <summary>
        /// The checks here are shared by all of MyServer's request methods. An invalid URL gives
        /// ERRPRE_COMMAND + "01", and a machine with no available IP address gives ERRPRE_OTHER +
        /// "02"; both texts come from MyMessageReader by message id. Only when both checks pass is
        /// the request handed to MyServerImp, which does the proxy lookup and retries.
        /// </summary>
        public static bool PostToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            message = "";
            responseText = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            return MyServerImp.PostToServer(serverUrl, proxyFile, jsonStr, out responseText, out message);
        }

        public static bool GetToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            message = "";
            responseText = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            // GET request; jsonStr is not sent but must be non-null.
            return MyServerImp.GetToServer(serverUrl, proxyFile, jsonStr, out responseText, out message);
        }

        public static bool PutToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            message = "";
            responseText = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            // jsonStr is sent as the PUT body.
            return MyServerImp.PutToServer(serverUrl, proxyFile, jsonStr, out responseText, out message);
        }

        public static bool PutFileToServer(String serverUrl, String proxyFile, String jsonStr, out String responseText, out String message)
        {
            //
            message = "";
            responseText = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            // jsonStr is the path of the file to upload, not JSON text.
            return MyServerImp.PutFileToServer(serverUrl, proxyFile, jsonStr, out responseText, out message);
        }

        /// <summary>
        /// Opens the proxy settings dialog for proxyFile and blocks until the user closes it, since
        /// ShowDialog is modal. An invalid URL returns silently, and no network check is made.
        /// </summary>
        public static void ShowProxySetting(String serverUrl, String proxyFile, String localeId)
        {
            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                return;
            }

            //
            Form proxySetting = new Form1(localeId, proxyFile, serverUrl);
            proxySetting.ShowDialog();
        }

        /// <summary>
        /// Checks that serverUrl can be reached with the settings in proxyFile. Unlike the
        /// proxy-file DetectNetwork overload, it reads the file without checking that it exists and
        /// does not skip localhost. A proxy switched on by detection is applied only to this local
        /// copy of the settings.
        /// </summary>
        public static bool CheckHttpServer(String serverUrl, String proxyFile, out string message)
        {
            //
            message = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            //
            ProxyInfo proxySetting = null;
            // Any message from Read is overwritten by DetectNetwork.
            MyProxyXml.Read(proxyFile, out proxySetting, out message);

            return MyServerImp.DetectNetwork(serverUrl, ref proxySetting, out message);
        }

        public static bool GetInformation(String serverUrl, String proxyFile, out String updateInfoStr, out String message)
        {
            //
            updateInfoStr = "";
            message = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            // The text is fetched with a plain GET through the proxy from proxyFile.
            return MyServerImp.GetInformation(serverUrl, proxyFile, out updateInfoStr, out message);
        }

        public static bool DownloadFile(String serverFileUrl, String proxyFile, String file, out String message)
        {
            //
            message = "";

            //
            if (MyGatewayHelper.IsValidUrl(serverFileUrl) == false)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_COMMAND + "01", MyMessageReader.ReadErrorMsg("E00033", "No server URL or it is invalid."));
                return false;
            }

            // Check network status
            if (MyNetworkInterface.MyNetworkInterfaceHelper.GetAvailableIPAddress() == null)
            {
                message = MyHttpResult.ComposeMessage(MyStatus.ERRPRE_OTHER + "02", MyMessageReader.ReadErrorMsg("E00035", "Network is not available."));
                return false;
            }

            // The download goes to the path in file, with retries as described for
            // MyServerImp.DownloadFile.
            return MyServerImp.DownloadFile(serverFileUrl, proxyFile, file, out message);
        }
    }
}
