/*
 * Runs the built SAC.exe under Mono inside a SacHome with each command-line job, as the scanner
 * software invokes it, then checks the files left behind and the requests TestListener received.
 * Most tests aim SAC.ini at a listener, while SacHome(1) or a free port gives a server setting
 * where nothing answers. Job is a template whose %CODE% is replaced to choose the error code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LibAfx;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SAC.exe's command-line jobs, each run as the scanner software runs it.
    /// </summary>
    public class SacJobTests
    {
        /// <summary>
        /// A counters job; its Model and SN match the scanner record that AddScanner writes for
        /// "X1" and "SN123".
        /// </summary>
        private const string Job = "{\"Model\":\"X1\",\"SN\":\"SN123\",\"HostName\":\"pc1\",\"DI_PadScanCount\":3,\"EX_ErrorCode\":\"%CODE%\",\"EX_ErrorMessage\":\"lamp\"}";

        [Fact]
        public void InstWritesTheInfoIntoTheConfigFile()
        {
            // This job uses no server, so any port will do.
            using (SacHome home = new SacHome(1))
            {
                // -inst must exit with 0 and write the data folder, the ini path and the version
                // into Config.ini in the run folder.
                Assert.Equal(0, home.Run(home.RunExe, "-inst"));

                string config = Path.Combine(home.RunFolder, "Config.ini");
                Assert.Equal(home.SacFolder, Afx.AfxReadIni("info", "AppDataPath", "", config));
                Assert.Equal(home.SacIni, Afx.AfxReadIni("info", "AppIniPath", "", config));
                Assert.Equal("1.0.0.0", Afx.AfxReadIni("info", "Version", "", config));
            }
        }

        [Fact]
        public void UninstRemovesTheInstallFilesAndTheDataFolders()
        {
            using (SacHome home = new SacHome(1))
            {
                // A copy outside the run folder acts as the installed program, with an install log
                // beside it.
                string exe = home.Install(Path.Combine(home.Home, "app"));
                string installLog = home.WriteFile("app/SAC.InstallLog", "log");
                string roaming = Path.Combine(home.Home, ".config", "Scanner Admin Client");
                Directory.CreateDirectory(roaming);

                // The exe itself survives, while its install log, the folder under .config and the
                // whole data folder are removed.
                Assert.Equal(0, home.Run(exe, "-uninst"));

                Assert.False(File.Exists(installLog));
                Assert.True(File.Exists(exe));
                Assert.False(Directory.Exists(roaming));
                Assert.False(Directory.Exists(home.SacFolder));
            }
        }

        [Fact]
        public void GssCopiesTheServerStatusIntoTheGivenIni()
        {
            using (SacHome home = new SacHome(1))
            {
                // The status is set straight in SAC.ini; -gss takes the target ini as a separate
                // argument, not as a name:value switch.
                Afx.AfxWriteIni("Status", "ConnectServer", "1", home.SacIni);
                string target = Path.Combine(home.Home, "status.ini");

                Assert.Equal(0, home.Run(home.RunExe, "-gss", target));

                Assert.Equal("1", Afx.AfxReadIni("Status", "ConnectServer", "", target));
            }
        }

        [Fact]
        public void TestSendsTheJsonFileToTheUrl()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                string json = home.WriteFile("test.json", "{\"A\":1}");

                // The exit code is not checked; only the single POST with the file's body counts.
                home.Run(home.RunExe, "-test", "-url:" + server.Url + "/check", "-jsonfile:" + json);

                TestListener.Request request = server.Received.Single();
                Assert.Equal("POST /check", request.Method + " " + request.Path);
                Assert.Equal("{\"A\":1}", request.Body);
            }
        }

        [Fact]
        public void GetskLeavesTheOutputFileEmptyInUtf16WhenTheServerRefuses()
        {
            using (TestListener server = new TestListener(r => Tuple.Create(403, "{\"Status\":\"Refused\"}")))
            using (SacHome home = new SacHome(server.Port))
            {
                string output = home.WriteFile("keys.ini", "[ocr]\nKeys=old\n");

                home.Run(home.RunExe, "-getsk", "-outputfile:" + output);

                // Distinct allows repeated tries on the keys path, but no other path may be
                // requested.
                Assert.Equal(new[] { "/api/security/keys" }, server.Received.Select(r => r.Path).Distinct());
                // After the refusal the file holds only the UTF-16 little-endian byte-order mark,
                // so the old Keys entry is gone.
                Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(output));
            }
        }

        [Fact]
        public void PrintJobAndResetLogAreSentAndTheirFilesDeleted()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                string print = home.WriteFile("print.json", "{\"Pages\":2}");
                string reset = home.WriteFile("reset.json", "{\"Reset\":\"Roller\"}");

                // Print jobs and reset logs go straight to their own paths with no hello check
                // first, and each file is deleted once sent.
                home.Run(home.RunExe, "-job:print", "-jsonfile:" + print);
                home.Run(home.RunExe, "-resetlog", "-jsonfile:" + reset);

                Assert.Equal(new[] { "/api/scanner/job {\"Pages\":2}", "/api/scanner/resetlog {\"Reset\":\"Roller\"}" },
                    server.Received.Select(r => r.Path + " " + r.Body));
                Assert.False(File.Exists(print));
                Assert.False(File.Exists(reset));
            }
        }

        [Fact]
        public void CountersJobIsSentWithStatusAndEventLogForAHardwareError()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                home.AddScanner("X1", "SN123");
                // Listing 1005 in the installed ErrorCode.ini makes the job's code a hardware
                // error, which adds the status and event-log posts.
                File.AppendAllText(Path.Combine(home.RunFolder, "ErrorCode.ini"), "1005=Lamp failure\n");
                string json = home.WriteFile("job.json", Job.Replace("%CODE%", "1005"));

                home.Run(home.RunExe, "-jsonfile:" + json);

                // Order matters: hello, then the job exactly as written, then the status and the
                // event log.
                Assert.Equal(new[] { "/api/sys/hello", "/api/scanner/job", "/api/scanner/status", "/api/scanner/eventlog" }, server.Received.Select(r => r.Path));
                Assert.Equal(Job.Replace("%CODE%", "1005"), server.Received[1].Body);
                JObject status = JObject.Parse(server.Received[2].Body);
                Assert.Equal("SN123", (string)status["SN"]);
                // The status body carries the job's error code as a number, not a string.
                Assert.Equal(1005, (long)status["ErrorCode"]);
                // The event log takes the firmware version from the scanner record.
                Assert.Equal("1.2", (string)JObject.Parse(server.Received[3].Body)["FWVersion"]);
                // A completed exchange leaves ConnectServer=1 in SAC.ini.
                Assert.Equal("1", Afx.AfxReadIni("Status", "ConnectServer", "", home.SacIni));
                Assert.False(File.Exists(json));
            }
        }

        [Fact]
        public void CountersJobIsQueuedWhenTheServerDoesNotAnswerOrRefusesIt()
        {
            // Only the job path fails; hello succeeds, so the second run reaches the server and
            // the job is still refused.
            using (TestListener server = new TestListener(r => Tuple.Create(r.Path == "/api/scanner/job" ? 500 : 200, "{\"Status\":\"OK\"}")))
            using (SacHome home = new SacHome(TestListener.FreePort()))
            {
                home.AddScanner("X1", "SN123");
                string queue = Path.Combine(home.SacFolder, "JobQueue");

                home.Run(home.RunExe, "-jsonfile:" + home.WriteFile("job.json", Job.Replace("%CODE%", "0")));

                // An unreachable server is recorded as ConnectServer=0, and the job is queued
                // unchanged.
                Assert.Equal("0", Afx.AfxReadIni("Status", "ConnectServer", "", home.SacIni));
                string queued = Directory.GetFiles(queue).Single();
                Assert.Equal(Job.Replace("%CODE%", "0"), File.ReadAllText(queued));

                // The queue is emptied and the port redirected before the second run, so a single
                // queued file afterwards proves the refused job was queued again.
                File.Delete(queued);
                Afx.AfxWriteIni("Server", "Port", server.Port.ToString(), home.SacIni);
                home.Run(home.RunExe, "-jsonfile:" + home.WriteFile("job.json", Job.Replace("%CODE%", "0")));

                Assert.Equal(new[] { "/api/sys/hello", "/api/scanner/job" }, server.Received.Select(r => r.Path).Distinct());
                Assert.Single(Directory.GetFiles(queue));
            }
        }

        [Fact]
        public void CountersJobWithoutAScannerRecordSendsNothing()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                string json = home.WriteFile("job.json", Job.Replace("%CODE%", "1005"));

                // Without a scanner record nothing is sent, yet the job file is still deleted.
                home.Run(home.RunExe, "-jsonfile:" + json);

                Assert.Empty(server.Received);
                Assert.False(File.Exists(json));
            }
        }

        [Fact]
        public void MergedJobTakesTheMatchedRecordsSnKeepsItsFieldsAndReportsTheError()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                home.AddScanner("X1", "SN123");
                File.AppendAllText(Path.Combine(home.RunFolder, "ErrorCode.ini"), "1005=Lamp failure\n");
                // The job holds only "123", and with -mj the SN123 record is still matched: its
                // SN, driver version and the machine name are merged in, while job fields such as
                // HostName and DI_PadScanCount keep their values.
                string json = home.WriteFile("job.json", Job.Replace("%CODE%", "1005").Replace("SN123", "123"));

                home.Run(home.RunExe, "-jsonfile:" + json, "-mj");

                Assert.Equal(new[] { "/api/sys/hello", "/api/scanner/job", "/api/scanner/status", "/api/scanner/eventlog" }, server.Received.Select(r => r.Path));
                JObject job = JObject.Parse(server.Received[1].Body);
                Assert.Equal("SN123", (string)job["SN"]);
                Assert.Equal("pc1", (string)job["HostName"]);
                Assert.Equal(3, (int)job["DI_PadScanCount"]);
                Assert.Equal("3.4", (string)job["DriverVersion"]);
                Assert.Equal(Environment.MachineName, (string)job["MachineName"]);
                Assert.False(File.Exists(json));
            }
        }

        [Fact]
        public void OcrJobIsSentAndItsFilesUploadedToTheAnsweredFileUrl()
        {
            // The reply to the OCR job names the upload folder; every other request gets OK.
            using (TestListener server = new TestListener(r => Tuple.Create(200, r.Path == "/api/scanner/ocredjob" ? "{\"Security\":{\"FileUrl\":\"/upload/7\"}}" : "{\"Status\":\"OK\"}")))
            using (SacHome home = new SacHome(server.Port))
            {
                home.AddScanner("X1", "SN123");
                string page = home.WriteFile("page1.txt", "scanned text");
                string json = home.WriteFile("ocr.json", "{\"Model\":\"X1\",\"SN\":\"SN123\",\"OCR\":{\"UploadFile\":\"True\",\"Files\":[\"" + page + "\"]}}");

                // With -mj and -sec the OCR job is posted with the record's fields, and each
                // listed file is then PUT under the answered FileUrl, named by its file name.
                home.Run(home.RunExe, "-jsonfile:" + json, "-mj", "-sec");

                Assert.Equal(new[] { "POST /api/sys/hello", "POST /api/scanner/ocredjob", "PUT /upload/7/page1.txt" }, server.Received.Select(r => r.Method + " " + r.Path));
                JObject job = JObject.Parse(server.Received[1].Body);
                // The file list is sent as given, holding the full local path.
                Assert.Equal(page, (string)job["OCR"]["Files"][0]);
                Assert.Equal("1.2", (string)job["FWVersion"]);
                Assert.Equal("scanned text", server.Received[2].Body);
                Assert.False(File.Exists(json));
            }
        }

        [Fact]
        public void CopyNotInstalledStartsTheInstalledCopyOrInstallsTheStagedVersion()
        {
            using (TestListener server = new TestListener())
            using (SacHome home = new SacHome(server.Port))
            {
                string exe = home.Install(Path.Combine(home.Home, "app"));
                string print = home.WriteFile("print.json", "{\"Pages\":1}");

                // The copy outside the run folder gets the job to the server; WaitFor allows for
                // the send finishing after Run returns.
                home.Run(exe, "-job:print", "-jsonfile:" + print);

                Assert.Equal("/api/scanner/job", server.WaitFor(1).Single().Path);

                // With the run folder's exe gone, a plain start of the copy installs the staged
                // version: the New folder's files move into Run, New is left empty, and the copy's
                // path is saved as InstExe.
                File.Delete(home.RunExe);
                string newFolder = Path.Combine(home.SacFolder, "New");
                File.WriteAllText(Path.Combine(newFolder, "new.txt"), "v2");

                home.Run(exe);

                Assert.Equal(exe, Afx.AfxReadIni("setting", "InstExe", "", home.SacIni));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(home.RunFolder, "new.txt")));
                Assert.Empty(Directory.GetFileSystemEntries(newFolder));
            }
        }
    }
}
