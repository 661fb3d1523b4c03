/*
 * Exercises MySystem's server calls against TestListener, checking each call's verb, path and body
 * on the wire, the codes in error messages, the repeat after a time-out and the 407 switch to a
 * proxy. It also covers the proxy dialog and the file, name and network helpers. Responses mostly
 * echo the request, so a test can see what each call sent. A proxy XML file written and read
 * through MyProxyXml decides whether a call goes direct or through a proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibServer;
using MySystem;
using MyNetworkInterface;
using Xunit;

namespace Tests
{
    public class MySystemTests
    {
        [Fact]
        public void EachServerCallMakesOneExchange()
        {
            // Echoes "METHOD path" as the body, so each response shows what the call sent.
            using (TestListener server = new TestListener(r => Tuple.Create(200, r.Method + " " + r.Path)))
            {
                string dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string upload = Path.Combine(dir, "up.txt");
                File.WriteAllText(upload, "file body");
                string response, message;

                Assert.True(MyServer.PostToServer(server.Url + "/post", "", "{\"a\":1}", out response, out message));
                Assert.Equal("POST /post", response);
                Assert.True(MyServer.GetToServer(server.Url + "/get", "", "", out response, out message));
                Assert.True(MyServer.PutToServer(server.Url + "/put", "", "{\"b\":2}", out response, out message));
                // PutFileToServer sends the file's contents as the body, as the recorded "PUT
                // /file file body" shows.
                Assert.True(MyServer.PutFileToServer(server.Url + "/file", "", upload, out response, out message));
                Assert.True(MyServer.GetInformation(server.Url + "/info", "", out response, out message));
                Assert.Equal("GET /info", response);
                // DownloadFile writes the reply body to the given path.
                Assert.True(MyServer.DownloadFile(server.Url + "/download", "", Path.Combine(dir, "down.txt"), out message));

                // Exactly six requests, one per call: no call repeats itself or adds a probe when
                // the server answers 200.
                Assert.Equal(new[] { "POST /post {\"a\":1}", "GET /get ", "PUT /put {\"b\":2}", "PUT /file file body", "GET /info ", "GET /download " },
                    server.Received.Select(r => r.Method + " " + r.Path + " " + r.Body));
                Assert.Equal("GET /download", File.ReadAllText(Path.Combine(dir, "down.txt")));

                string proxyFile = Path.Combine(dir, "proxy.xml");
                // With a saved proxy aimed at the listener, the call goes through it, and an HTTP
                // proxy receives the absolute URL as RawUrl, which is why the echo holds the full
                // address of a host that never resolves.
                MyProxyXml.Save(proxyFile, new ProxyInfo { useProxy = true, proxyHost = "127.0.0.1", proxyPort = server.Port }, out message);
                Assert.True(MyServer.PostToServer("http://sac.invalid/proxied", proxyFile, "{}", out response, out message));
                Assert.Equal("POST http://sac.invalid/proxied", response);
            }
        }

        [Fact]
        public void ServerCallsReportErrorsWithTheirCodes()
        {
            using (TestListener server = new TestListener(r => Tuple.Create(500, "broken")))
            {
                string response, message;

                // A non-http scheme is rejected before any request is made, with code 1201.
                Assert.False(MyServer.PostToServer("ftp://127.0.0.1/x", "", "{}", out response, out message));
                Assert.Equal("1201: No server URL or it is invalid.", message);

                // A 500 reply gives a message starting with the status code, and three requests
                // arrive, so a server error is tried three times in all.
                Assert.False(MyServer.PostToServer(server.Url + "/x", "", "{}", out response, out message));
                Assert.StartsWith("500: ", message);
                Assert.Equal(3, server.Received.Count);

                // With nothing listening, the message's code starts with 10, unlike the HTTP
                // status case above.
                Assert.False(MyServer.PostToServer("http://127.0.0.1:" + TestListener.FreePort() + "/x", "", "{}", out response, out message));
                Assert.StartsWith("10", message);
                // With both code and text empty, ComposeMessage falls back to 1999 and a generic
                // text and puts the detail in brackets; with code and text given and no detail,
                // nothing is appended.
                Assert.Equal("1999: Unknown error. (detail)", Gateway.MyHttpResult.ComposeMessage("", "", "detail"));
                Assert.Equal("1201: Invalid.", Gateway.MyHttpResult.ComposeMessage("1201", "Invalid.", ""));

                // A Message.xml beside the MySystem assembly replaces this error's text while the
                // 1201 code stays; it is deleted in finally so other tests see the built-in text.
                string messageFile = Path.Combine(Path.GetDirectoryName(typeof(MyServer).Assembly.Location), "Message.xml");
                File.WriteAllText(messageFile, "<Messages><E00033>Keine Server-URL.</E00033></Messages>");
                try
                {
                    // A string with no scheme is also an invalid URL.
                    Assert.False(MyServer.GetInformation("no url", "", out response, out message));
                    Assert.Equal("1201: Keine Server-URL.", message);
                }
                finally
                {
                    File.Delete(messageFile);
                }
            }
        }

        [Fact]
        public void ServerCallsRetryOnATimeOut()
        {
            // Every reply comes 700 ms late, past the 500 ms time-out set below.
            using (TestListener server = new TestListener(r => { Thread.Sleep(700); return Tuple.Create(200, "late"); }))
            {
                // DefaultTimeout is static and shared by all calls, so the old value is put back
                // in finally.
                int timeout = MyServerImp.DefaultTimeout;
                MyServerImp.DefaultTimeout = 500;
                try
                {
                    string response, message;
                    // The call still succeeds and the listener saw two requests, so the timed-out
                    // attempt was repeated.
                    Assert.True(MyServer.PostToServer(server.Url + "/slow", "", "{}", out response, out message));
                    Assert.Equal("late", response);
                    Assert.Equal(2, server.Received.Count);
                }
                finally
                {
                    MyServerImp.DefaultTimeout = timeout;
                }
            }
        }

        [Fact]
        public void CheckHttpServerAnswersAndSwitchesToAProxyOn407()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string proxyFile = Path.Combine(dir, "proxy.xml");
            string message;

            // Any HTTP answer, even 404, counts as a reachable server, and the check uses a single
            // HEAD request.
            using (TestListener server = new TestListener(r => Tuple.Create(404, "")))
            {
                Assert.True(MyServer.CheckHttpServer(server.Url + "/", proxyFile, out message));
                Assert.Equal("HEAD", server.Received.Single().Method);
            }
            // With nothing listening at that port, the check fails and says why.
            Assert.False(MyServer.CheckHttpServer("http://127.0.0.1:" + TestListener.FreePort() + "/", proxyFile, out message));
            Assert.NotEqual("", message);

            // .NET never sends a loopback address through a proxy, so the switch is seen in the
            // settings, and the second try goes to the server again.
            ProxyInfo proxyInfo = new ProxyInfo { proxyHost = "127.0.0.1", proxyPort = TestListener.FreePort() };
            using (TestListener server = new TestListener(r => Tuple.Create(407, "")))
            {
                // proxyInfo is passed by ref, so the caller sees useProxy switched on after the
                // 407.
                Assert.False(MyServerImp.DetectNetwork(server.Url + "/", ref proxyInfo, out message));
                Assert.True(proxyInfo.useProxy);
                Assert.Equal(2, server.Received.Count);
            }
        }

        [Fact]
        public void ProxySettingDialogShowsAndSavesTheFile()
        {
            string proxyFile = Path.Combine(Path.GetTempPath(), "proxy-" + Guid.NewGuid().ToString("N") + ".xml");
            string message;
            // Saved with a password, so the test can check that the dialog shows it and that the
            // file does not hold it as plain text.
            MyProxyXml.Save(proxyFile, new ProxyInfo { useProxy = true, proxyHost = "proxy.local", proxyPort = 3128, proxyUser = "ann", proxyPassword = "secret" }, out message);
            string shownHost = null, shownPort = null, shownPassword = null;
            char keyPressed = ' ';

            // ShowProxySetting blocks in a modal dialog, so a WinForms timer on the same message
            // loop plays the user once the dialog is open.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.OfType<LibServer.Form1>().FirstOrDefault();
                // Ticks before the dialog exists do nothing, and the timer stops once the dialog
                // is found, so the steps run only once.
                if (dialog == null) return;
                timer.Stop();
                shownHost = dialog.Controls["textBoxHost"].Text;
                shownPort = dialog.Controls["textBoxPort"].Text;
                shownPassword = dialog.Controls["textBoxPassword"].Text;
                dialog.Controls["textBoxPort"].KeyPress += (o, k) => keyPressed = k.KeyChar;
                // OnKeyPress is protected, so it is invoked by reflection to raise KeyPress as if
                // a digit were typed; the handler attached just before records the character.
                typeof(Control).GetMethod("OnKeyPress", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(dialog.Controls["textBoxPort"], new object[] { new KeyPressEventArgs('5') });
                dialog.Controls["textBoxPort"].Text = "8080";
                ((CheckBox)dialog.Controls["checkBoxUseProxy"]).Checked = false;
                ((Button)dialog.Controls["buttonOK"]).PerformClick();
            };
            timer.Start();
            MyServer.ShowProxySetting("http://127.0.0.1/", proxyFile, "1033");

            Assert.Equal(new[] { "proxy.local", "3128", "secret" }, new[] { shownHost, shownPort, shownPassword });
            Assert.Equal('5', keyPressed);
            Assert.DoesNotContain("secret", File.ReadAllText(proxyFile));
            ProxyInfo saved;
            Assert.True(MyProxyXml.Read(proxyFile, out saved, out message));
            // Only the edited checkbox and port change; host, user and password keep their saved
            // values.
            Assert.Equal(new object[] { false, "proxy.local", 8080, "ann", "secret" }, new object[] { saved.useProxy, saved.proxyHost, saved.proxyPort, saved.proxyUser, saved.proxyPassword });
        }

        [Fact]
        public void PublicHelpersWorkOnFilesNamesAndNetworkCards()
        {
            // Two levels below a new folder, so CreateDirIfNotExist has to create the missing
            // parents too.
            string dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"), "a");
            Assert.True(MyFileSystem.CreateDirIfNotExist(Path.Combine(dir, "b")));
            string file = Path.Combine(dir, "x.txt");
            File.WriteAllText(file, "1");
            File.WriteAllText(Path.Combine(dir, "b", "y.txt"), "2");

            // Because x.txt exists, the substitute name inserts " - (1)" before the extension.
            Assert.Equal(Path.Combine(dir, "x - (1).txt"), MyFileSystem.GetSubstituteName(file));
            // GetAllFiles includes the subfolder's file, while GetNonSystemFiles returns only the
            // top-level file here.
            Assert.Equal(2, MyFileSystem.GetAllFiles(dir).Count);
            Assert.Equal(new List<string> { file }, MyFileSystem.GetNonSystemFiles(dir));

            List<string> names = new List<string> { "b", "a", "c" };
            names.Sort(new MyFilenameComparer());
            Assert.Equal(new[] { "a", "b", "c" }, names);

            // The loopback address is never offered as an available IP.
            Assert.DoesNotContain("127.0.0.1", MyNetworkInterfaceHelper.GetAvailableIP());
            Assert.True(MyNetworkInterfaceHelper.IsNetworkAvailable());
        }
    }
}
