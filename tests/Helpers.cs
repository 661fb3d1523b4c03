/*
 * Shared test fixtures: TestListener is a loopback HTTP server on a free port that records each
 * request and answers with a status and body chosen by the caller, and SacHome builds a throwaway
 * HOME holding an installed copy of the built program and a SAC.ini aimed at such a server. A test
 * usually starts a TestListener, passes its Port to SacHome, runs the exe through SacHome.Run and
 * then checks TestListener.Received. Disposing either one stops the listener or deletes the
 * temporary HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Settings, MyServerImp's time-outs and the files beside the assemblies are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 that keeps every request and answers through respond.
    /// </summary>
    public class TestListener : IDisposable
    {
        /// <summary>
        /// One recorded exchange: the HTTP verb, the raw URL with any query, and the request body
        /// decoded as UTF-8.
        /// </summary>
        public class Request
        {
            public string Method, Path, Body;
        }

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Maps each recorded request to the reply's status code (Item1) and body text (Item2); it
        /// runs on pool threads, so it may run for several requests at once.
        /// </summary>
        private readonly Func<Request, Tuple<int, string>> respond;
        /// <summary>
        /// Every request in arrival order, guarded by locking the list itself, because Answer adds
        /// on pool threads while tests read.
        /// </summary>
        private readonly List<Request> received = new List<Request>();
        /// <summary>
        /// Chosen by a field initializer before the constructor body runs, so the prefix and Url
        /// use the same port.
        /// </summary>
        public readonly int Port = FreePort();

        public TestListener(Func<Request, Tuple<int, string>> respond = null)
        {
            // Without respond, every request gets 200 and a JSON body whose Status is OK.
            this.respond = respond ?? (r => Tuple.Create(200, "{\"Status\":\"OK\",\"Message\":\"Hello\"}"));
            // Any host, so that the listener also serves as a proxy.
            listener.Prefixes.Add("http://*:" + Port + "/");
            listener.Start();
            // A background thread does not keep the test process alive if the listener is never
            // disposed.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>
        /// Port 0 lets the OS pick an unused loopback port, which is released at once, so callers
        /// also use it as a port where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        public List<Request> Received
        {
            // Returns a copy taken under the lock, so callers can enumerate it while more requests
            // arrive.
            get { lock (received) return received.ToList(); }
        }

        /// <summary>
        /// Waits until count requests have arrived, or the time is up.
        /// </summary>
        public List<Request> WaitFor(int count, int seconds = 30)
        {
            // Polls every 100 ms and, on time-out, returns what has arrived instead of throwing,
            // so the caller's assertion reports the shortfall.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Received.Count < count && DateTime.Now < end)
                Thread.Sleep(100);
            return Received;
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives and throws once Dispose closes the
                    // listener, which ends this loop and its thread.
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                // Answering on the pool means a slow respond, such as a 700 ms sleep, never delays
                // accepting the next request.
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                MemoryStream body = new MemoryStream();
                // The whole body is read before recording, so Body holds a complete upload, such
                // as the contents of a PUT file.
                context.Request.InputStream.CopyTo(body);
                Request request = new Request { Method = context.Request.HttpMethod, Path = context.Request.RawUrl, Body = Encoding.UTF8.GetString(body.ToArray()) };
                // Recorded before respond runs, so a request counts even when its reply comes
                // late.
                lock (received) received.Add(request);
                Tuple<int, string> answer = respond(request);
                // A HEAD reply carries no body, so only the status code reaches the client.
                byte[] data = Encoding.UTF8.GetBytes(request.Method == "HEAD" ? "" : answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Closing makes the pending GetContext throw, which stops Loop.
            listener.Close();
        }
    }

    /// <summary>
    /// A HOME of its own for SAC.exe, with the built program installed in its run folder and the
    /// program's ini pointing at a server on 127.0.0.1.
    /// </summary>
    public class SacHome : IDisposable
    {
        /// <summary>
        /// Folder of the built assemblies, found through the SAC assembly loaded in the test
        /// process; Install copies from here.
        /// </summary>
        public static readonly string BuildFolder = Path.GetDirectoryName(typeof(SAC.Settings).Assembly.Location);
        /// <summary>
        /// A new folder for each instance, so no two runs share state files.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
        public readonly string SacFolder, RunFolder, SacIni, RunExe;

        /// <summary>
        /// serverPort becomes the Port of the [Server] section in SAC.ini.
        /// </summary>
        public SacHome(int serverPort)
        {
            // The data folder is HOME/.local/share/SAC; the ini, Run, Scanner and JobQueue paths
            // all hang from it.
            SacFolder = Path.Combine(Home, ".local", "share", "SAC");
            RunFolder = Path.Combine(SacFolder, "Run");
            SacIni = Path.Combine(SacFolder, "SAC.ini");
            RunExe = Install(RunFolder);
            File.WriteAllText(SacIni, "[Server]\nIP=http://127.0.0.1\nPort=" + serverPort + "\n");
        }

        /// <summary>
        /// Copies the built program into folder and returns its exe.
        /// </summary>
        public string Install(string folder)
        {
            Directory.CreateDirectory(folder);
            // Overwrite is on, so Install can be called again on the same folder.
            foreach (string name in new[] { "SAC.exe", "LibPC.dll", "MySystem.dll", "Newtonsoft.Json.dll", "System.Management.dll", "ErrorCode.ini" })
                File.Copy(Path.Combine(BuildFolder, name), Path.Combine(folder, name), true);
            return Path.Combine(folder, "SAC.exe");
        }

        /// <summary>
        /// Writes Scanner/&lt;model&gt;_&lt;sn&gt;.ini with fixed firmware and driver versions,
        /// which the job tests later expect in sent JSON.
        /// </summary>
        public void AddScanner(string model, string sn)
        {
            Directory.CreateDirectory(Path.Combine(SacFolder, "Scanner"));
            File.WriteAllText(Path.Combine(SacFolder, "Scanner", model + "_" + sn + ".ini"),
                "[Scanner]\nModel=" + model + "\nSN=" + sn + "\nFWVersion=1.2\nDriverVersion=3.4\n");
        }

        public string WriteFile(string name, string text)
        {
            string file = Path.Combine(Home, name);
            // Makes sure Home exists; a subfolder in name must already exist.
            Directory.CreateDirectory(Home);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Runs exe under Mono with this HOME and waits for it to end.
        /// </summary>
        public int Run(string exe, params string[] args)
        {
            // The arguments follow the exe path, joined with single spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + string.Join(" ", args)) { UseShellExecute = false };
            // HOME moves the program's per-user folders into this instance, and the XDG variables
            // are removed so they cannot send those folders elsewhere.
            info.EnvironmentVariables["HOME"] = Home;
            // MONO_IOMAP=all lets Mono resolve Windows-style separators and letter case in paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process process = Process.Start(info))
            {
                // Waits at most 60 s, so a hung program fails the test instead of stalling it.
                Assert.True(process.WaitForExit(60000), "SAC.exe did not end");
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            try
            {
                // A failed removal is ignored, for example when a file is still open.
                Directory.Delete(Home, true);
            }
            catch
            {
            }
        }
    }
}
