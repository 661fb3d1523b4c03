/*
 * Creates SAC's Form1 in the test process after pointing every Settings folder at a temporary
 * directory and SAC.ini at a TestListener. The first test pumps messages so the form's timers can
 * greet the server and send a queued job. The second delivers window messages through QuitForm to
 * check which ones close the form.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SAC;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SAC's main window, created in this process with its data in a folder of the test's.
    /// </summary>
    public class MainWindowTests
    {
        /// <summary>
        /// This subclass exposes the protected WndProc, so a message reaches the form synchronously
        /// with its own handle.
        /// </summary>
        private class QuitForm : Form1
        {
            public void Receive(int msg)
            {
                Message m = Message.Create(Handle, msg, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        /// <summary>
        /// Points every Settings path at a new temp directory: the event, log and download folders
        /// share one directory, and Run and New share another. RunSetting is called only after
        /// SAC.ini exists. PingServerTime and SendServerTime of 1 let the server work happen during
        /// the test's short message pump.
        /// </summary>
        private static void UseSettings(int serverPort)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
            Settings.m_SacFolder = dir;
            Settings.m_SacEventFolder = Settings.m_SacLogFolder = Settings.m_DownloadFolder = Path.Combine(dir, "Event");
            Settings.m_RunFolder = Settings.m_NewFolder = Path.Combine(dir, "Run");
            Settings.m_JobQueueFolder = Path.Combine(dir, "JobQueue");
            Settings.m_ScannerFolder = Path.Combine(dir, "Scanner");
            Settings.m_SacIni = Path.Combine(dir, "SAC.ini");
            Settings.m_ScannerErrorCodeIni = Path.Combine(dir, "ErrorCode.ini");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Settings.m_SacIni, "[Server]\nIP=http://127.0.0.1\nPort=" + serverPort + "\nPingServerTime=1\nSendServerTime=1\n");
            CPublic.RunSetting();
        }

        [Fact]
        public void MainWindowChecksTheServerListsItAndSendsTheQueuedJobs()
        {
            using (TestListener server = new TestListener())
            {
                UseSettings(server.Port);
                // The queued job is stored as UTF-16, yet the server must receive it as the plain
                // JSON text.
                File.WriteAllText(Path.Combine(Settings.m_JobQueueFolder, "20260101_000000.json"), "{\"Pages\":5}", Encoding.Unicode);
                using (Form1 form = new Form1())
                {
                    form.Show();
                    // About a second of DoEvents lets the form's timer handlers run on this
                    // thread.
                    for (int i = 0; i < 20; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }

                    // The hello check must come before the queued job is sent.
                    Assert.Equal(new[] { "/api/sys/hello", "/api/scanner/job" }, server.Received.Take(2).Select(r => r.Path));
                    Assert.Equal("{\"Pages\":5}", server.Received[1].Body);
                    ListView list = (ListView)form.Controls.Find("listViewEvent", true).Single();
                    string[] events = list.Items.Cast<ListViewItem>().Select(item => item.SubItems[2].Text).ToArray();
                    Assert.Contains(events, text => text.StartsWith("Connected: Hello"));
                    Assert.Contains("Sent 20260101_000000.json", events);
                    // Once sent, the job's file is gone from the queue folder.
                    Assert.Empty(Directory.GetFiles(Settings.m_JobQueueFolder));
                    Assert.True(Settings.m_PingServer);
                }
            }
        }

        [Fact]
        public void MainWindowClosesOnTheRegisteredQuitMessageAndWhenWindowsEnds()
        {
            UseSettings(TestListener.FreePort());
            // Server work is turned off, so this test needs no listener.
            Settings.m_EnableServer = false;
            using (QuitForm form = new QuitForm())
            {
                form.Show();
                // A zero id never counts as the quit message: receiving message 0 leaves the form
                // open.
                Settings.m_RwmID = 0;
                form.Receive(0);
                Assert.False(form.IsDisposed);

                // Any matching non-zero value works; the same value is then sent and must close
                // and dispose the form.
                Settings.m_RwmID = 0xC0DE;
                form.Receive(0xC0DE);
                Assert.True(form.IsDisposed);
            }
            using (QuitForm form = new QuitForm())
            {
                form.Show();
                // A session-end query also closes the form, without any registered id.
                form.Receive(Settings.WM_QUERYENDSESSION);
                Assert.True(form.IsDisposed);
            }
        }
    }
}
