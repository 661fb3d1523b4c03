/*
 * Static helpers shared across the program. LoadSetting fills the paths in Settings and RunSetting
 * reads the ini they point to, so LoadSetting must run before RunSetting, and RunSetting before
 * any server call. Each server call builds a URL from an address, a port and an API path set in
 * RunSetting. It posts JSON through one Post helper, which logs failures in log mode, and returns
 * whether the exchange worked, with the raw answer in an out string; some calls also parse that
 * answer into MySecurityKeys or MyMessage. The remaining helpers start programs, copy or clear
 * folders, detect a file's text encoding and build the scanner's JSON record from Scanner and PC
 * data.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using LibAfx;
using LibJson;
using LibPC;
using LibScanner;
using LibServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SAC
{
    class CPublic
    {
        #region 設定

        /// <summary>
        /// Sets every path of Settings: the program's data under one folder (m_SacFolder), the
        /// files that ship with the program beside the exe, and the installed copy in m_RunFolder.
        /// </summary>
        public static void LoadSetting()
        {
            // Application.ExecutablePath is the running exe, so when the installed copy in
            // m_RunFolder runs, the shipped files such as Config.ini and 7z.exe are taken from
            // that folder.
            string exeFolder = Path.GetDirectoryName(Application.ExecutablePath);

            // Every data path hangs off LocalApplicationData\SAC, so the data is per user; for
            // example, the debug log is SAC\Log\Debug.log.
            Settings.m_SacFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAC");
            Settings.m_SacEventFolder = Path.Combine(Settings.m_SacFolder, "Event");
            Settings.m_SacLogFolder = Path.Combine(Settings.m_SacFolder, "Log");
            Settings.m_SacIni = Path.Combine(Settings.m_SacFolder, "SAC.ini");
            Settings.m_ConfigPath = Path.Combine(exeFolder, "Config.ini");
            // The current date is read once here, so this names the day LoadSetting ran, in the
            // form Event\yyyyMMdd.log, not the day of any later write.
            Settings.m_SacTodayEventFile = Path.Combine(Settings.m_SacEventFolder, DateTime.Now.ToString("yyyyMMdd") + ".log");
            Settings.m_ScannerErrorCodeIni = Path.Combine(exeFolder, "ErrorCode.ini");
            Settings.m_DebugFilePath = Path.Combine(Settings.m_SacLogFolder, "Debug.log");
            Settings.m_JobQueueFolder = Path.Combine(Settings.m_SacFolder, "JobQueue");
            Settings.m_DownloadFolder = Path.Combine(Settings.m_SacFolder, "Download");
            Settings.m_ScannerFolder = Path.Combine(Settings.m_SacFolder, "Scanner");
            Settings.m_7ZipPath = Path.Combine(exeFolder, "7z.exe");
            Settings.m_LanguageFolder = Path.Combine(exeFolder, "Language");
            // The language file follows the UI culture's name; for example, the culture en-US
            // gives Language\en-US.ini.
            Settings.m_LanguageFile = Path.Combine(Settings.m_LanguageFolder, CultureInfo.CurrentUICulture.Name + ".ini");
            Settings.m_RunFolder = Path.Combine(Settings.m_SacFolder, "Run");
            Settings.m_NewFolder = Path.Combine(Settings.m_SacFolder, "New");
            Settings.m_ExeRunPath = Path.Combine(Settings.m_RunFolder, "SAC.exe");
            Settings.m_ApVersion = GetApVsersion();
        }

        /// <summary>
        /// Creates the data folders and reads the program's ini; an absent value takes the
        /// SAC_Default* value, and the intervals are in seconds.
        /// </summary>
        public static void RunSetting()
        {
            // Creating the folders first lets later code write logs, queued jobs and downloads
            // under them without creating them. This list must match the folders set in
            // LoadSetting.
            foreach (string folder in new string[] { Settings.m_SacFolder, Settings.m_SacEventFolder, Settings.m_SacLogFolder, Settings.m_JobQueueFolder, Settings.m_DownloadFolder, Settings.m_ScannerFolder, Settings.m_RunFolder, Settings.m_NewFolder })
            {
                MySystem.MyFileSystem.CreateDirIfNotExist(folder);
            }

            // IP and Port are kept as text and are only joined into URLs by ServerUrl.
            Settings.m_ServerIP = Afx.AfxReadIni("Server", "IP", Settings.SAC_DefaultIP, Settings.m_SacIni);
            Settings.m_ServerPort = Afx.AfxReadIni("Server", "Port", Settings.SAC_DefaultPort, Settings.m_SacIni);
            // bool.TryParse accepts only True or False, in any case. Any other text, such as 1,
            // leaves the flag false rather than at its default.
            bool.TryParse(Afx.AfxReadIni("Server", "Enable", Settings.SAC_DefaultEnable, Settings.m_SacIni), out Settings.m_EnableServer);
            bool.TryParse(Afx.AfxReadIni("Server", "Lock", Settings.SAC_DefaultLock, Settings.m_SacIni), out Settings.m_Lock);
            bool.TryParse(Afx.AfxReadIni("setting", "LogMode", "False", Settings.m_SacIni), out Settings.m_LogMode);
            // The numbers are the fallback seconds: 60 for the ping, 300 for sending jobs, 600 for
            // the local info and 3600 for downloads.
            Settings.m_PingServerTime = ReadInterval("PingServerTime", 60);
            Settings.m_SendServerTime = ReadInterval("SendServerTime", 300);
            Settings.m_UpdateLocalInfoTime = ReadInterval("UpdateLocalInfoTime", 600);
            Settings.m_DownloadInfoTime = ReadInterval("DownloadInfoTime", 3600);

            // These fixed API paths are appended after host:port by ServerUrl. They are set only
            // here, so RunSetting must run before any server call.
            Settings.API_sys_hello = "/api/sys/hello";
            Settings.API_user_auth = "/api/user/auth";
            Settings.API_scanner_pc = "/api/scanner/pc";
            Settings.API_scanner_job = "/api/scanner/job";
            Settings.API_scanner_status = "/api/scanner/status";
            Settings.API_scanner_eventlog = "/api/scanner/eventlog";
            Settings.API_scanner_resetlog = "/api/scanner/resetlog";
            Settings.API_scanner_updatefiles = "/api/scanner/updatefiles";
            Settings.API_scanner_download = "/api/scanner/download";
            Settings.API_scanner_updatefileusage = "/api/scanner/updatefileusage";
            Settings.API_security_keys = "/api/security/keys";
            Settings.API_scanner_ocredjob = "/api/scanner/ocredjob";
        }

        private static uint ReadInterval(string key, uint defaultValue)
        {
            uint value;
            // Text that is not an unsigned whole number, such as -5 or 1.5, falls back to
            // defaultValue; so ReadInterval("PingServerTime", 60) then gives 60.
            return uint.TryParse(Afx.AfxReadIni("Server", key, defaultValue.ToString(), Settings.m_SacIni), out value) ? value : defaultValue;
        }

        public static string GetApVsersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion

        #region 檔案與程序

        /// <summary>
        /// Starts the program at path, and waits for it to end when wait is true.
        /// </summary>
        public static void CallProcessEx(string path, string arguments, bool wait)
        {
            try
            {
                // With UseShellExecute false, path must name an executable rather than a document.
                // Disposing the Process releases only the handle, so when wait is false the
                // started program keeps running.
                using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false }))
                {
                    if (wait)
                        process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // A missing file or a failed start is logged here and not rethrown, so the method
                // returns normally either way.
                EventLog.Write(string.Format("<Exception> {0} ({1})", ex.Message, path));
            }
        }

        /// <summary>
        /// Copies every file and folder of from into to, overwriting what is there.
        /// </summary>
        public static void ProcessXcopy(string from, string to)
        {
            // Folders are created first so that each file copy below has its target folder; this
            // also copies empty folders.
            foreach (string folder in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            {
                // Substring(from.Length + 1) cuts off from and one separator, so from C:\A and
                // C:\A\B\c.txt give B\c.txt. The from path must therefore be given without a
                // trailing separator.
                Directory.CreateDirectory(Path.Combine(to, folder.Substring(from.Length + 1)));
            }
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Passing true overwrites existing files. Files in to that are not in from are
                // left in place.
                File.Copy(file, Path.Combine(to, file.Substring(from.Length + 1)), true);
            }
        }

        /// <summary>
        /// Deletes every file and folder in path, leaving path itself.
        /// </summary>
        public static void ClearFolder(string path)
        {
            // A missing path makes GetFiles throw DirectoryNotFoundException, which is not caught
            // here.
            DirectoryInfo folderInfo = new DirectoryInfo(path);
            foreach (FileInfo file in folderInfo.GetFiles())
                file.Delete();
            foreach (DirectoryInfo folder in folderInfo.GetDirectories())
                folder.Delete(true);
        }

        /// <summary>
        /// The encoding that the file's byte-order mark names; UTF-8 without one,
        /// or when the file cannot be read.
        /// </summary>
        public static Encoding GetFileEncoding(string file)
        {
            byte[] bom = new byte[3];
            // A file that cannot be opened leaves every byte of bom at 0. This matches no mark and
            // gives UTF-8 without a mark.
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    // Read may return fewer than 3 bytes, and the unread bytes stay 0, so a file
                    // that is too short matches no mark.
                    stream.Read(bom, 0, 3);
                }
            }
            catch
            {
            }

            // EF BB BF is the UTF-8 mark and FF FE is the UTF-16 little-endian mark. A UTF-32
            // little-endian file also starts with FF FE, so it is taken as UTF-16 here.
            if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                return Encoding.UTF8;
            if (bom[0] == 0xFF && bom[1] == 0xFE)
                return Encoding.Unicode;
            if (bom[0] == 0xFE && bom[1] == 0xFF)
                return Encoding.BigEndianUnicode;
            // This is a new UTF8Encoding(false) rather than Encoding.UTF8, so text written with it
            // gets no mark; reading works the same with either.
            return new UTF8Encoding(false);
        }

        #endregion

        #region 伺服器

        private static string ServerUrl(string ip, string port, string api)
        {
            return string.Format("{0}:{1}{2}", ip.TrimEnd('/'), port, api);
        }

        /// <summary>
        /// Posts jsonStr to url; apiodata is the server's answer, and the result is true only when
        /// the exchange succeeded.
        /// </summary>
        private static bool Post(string url, string jsonStr, out string apiodata)
        {
            string message;
            // The result and apiodata come straight from MyServer.PostToServer; its message is
            // only written to the log, and only in log mode.
            bool result = MyServer.PostToServer(url, "", jsonStr, out apiodata, out message);
            if (!result && Settings.m_LogMode)
                EventLog.Write(string.Format("<Server> {0}: {1}", url, message));
            return result;
        }

        public static bool Test2Server(string url, string jsonStr, out string apiodata)
        {
            return Post(url, jsonStr, out apiodata);
        }

        /// <summary>
        /// True only when the server granted the keys.
        /// </summary>
        public static bool GetSecurityKeys(string ip, string port, out string apiodata, out MySecurityKeys keys)
        {
            keys = null;
            // Only the machine name is sent when asking for keys.
            JObject request = new JObject { ["HostName"] = Environment.MachineName };
            if (!Post(ServerUrl(ip, port, Settings.API_security_keys), request.ToString(), out apiodata))
                return false;
            keys = ParseKeys(apiodata);
            // A successful post still gives false when the answer does not parse or has no
            // Security part, and keys is then null.
            return keys != null;
        }

        public static bool SendScannerJob2Server(string jsonStr, out string apiodata)
        {
            // This uses the address and port read by RunSetting, whereas the other senders take
            // them as arguments.
            return Post(ServerUrl(Settings.m_ServerIP, Settings.m_ServerPort, Settings.API_scanner_job), jsonStr, out apiodata);
        }

        public static bool SendScannerResetlog2Server(string ip, string port, string jsonStr, out string apiodata)
        {
            return Post(ServerUrl(ip, port, Settings.API_scanner_resetlog), jsonStr, out apiodata);
        }

        /// <summary>
        /// Greets the server with this PC's name and address, and records in the program's ini
        /// whether it answered ([Status] ConnectServer, 1 or 0).
        /// </summary>
        public static bool ApiPing(string ip, string port, PC pc, out string smsg, out MyMessage message)
        {
            message = null;
            JObject request = new JObject
            {
                ["NetID"] = Settings.SAC_NetID,
                ["HostName"] = Environment.MachineName,
                ["IP"] = pc != null && pc.m_PCInfo != null ? pc.m_PCInfo.Net_IP : "",
                ["Version"] = Settings.m_ApVersion
            };
            bool result = Post(ServerUrl(ip, port, Settings.API_sys_hello), request.ToString(), out smsg);
            if (result)
            {
                try
                {
                    // An answer that is not MyMessage JSON still gives true, with message null;
                    // the main form then shows the raw smsg instead.
                    message = JsonConvert.DeserializeObject<MyMessage>(smsg);
                }
                catch
                {
                }
            }
            // This is written on every ping, so the ini holds the latest result: 1 after an answer
            // and 0 after a failure.
            Afx.AfxWriteIni("Status", "ConnectServer", result ? "1" : "0", Settings.m_SacIni);
            return result;
        }

        /// <summary>
        /// Sends the OCR job; keys holds the server's answer, with the FileUrl for the uploads.
        /// </summary>
        public static bool SendScannerOcredjob(string ip, string port, string jsonStr, out string apiodata, out MySecurityKeys keys)
        {
            bool result = Post(ServerUrl(ip, port, Settings.API_scanner_ocredjob), jsonStr, out apiodata);
            // The result reflects only the post, so true can come with null keys when the answer
            // has no Security part.
            keys = result ? ParseKeys(apiodata) : null;
            return result;
        }

        /// <summary>
        /// PUTs each file of the OCR job to the server's fileUrl, followed by the file's name.
        /// </summary>
        public static void UploadFiles(string ip, string port, string fileUrl, MyUploadfile uploadfile)
        {
            // Each file is uploaded on its own. A failure is only logged, in log mode, and the
            // loop goes on to the next file, so the caller is told nothing.
            foreach (string file in uploadfile.OCR.Files)
            {
                string responseText, message;
                // The file name is escaped, so fileUrl /upload/ and the file C:\x\a b.pdf give
                // /upload/a%20b.pdf after host:port.
                string url = ServerUrl(ip, port, fileUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(file)));
                if (!MyServer.PutFileToServer(url, "", file, out responseText, out message) && Settings.m_LogMode)
                    EventLog.Write(string.Format("<Upload> {0}: {1}", file, message));
            }
        }

        public static bool SendScannerStatus2Server(string ip, string port, string sn, PC pc, Scanner scanner, string key, out string apiodata)
        {
            // Neither the key nor pc.m_PCInfo is checked here, so the key must be in m_ScannerList
            // and m_PCInfo must be set.
            STATUS status = scanner.m_ScannerList[key].m_STATUS;
            JObject request = new JObject
            {
                ["SN"] = sn,
                ["ErrorCode"] = status.m_ErrorCode,
                ["ErrorMessage"] = status.m_ErrorMessage,
                ["HostName"] = pc.m_PCInfo.MachineName
            };
            return Post(ServerUrl(ip, port, Settings.API_scanner_status), request.ToString(), out apiodata);
        }

        public static bool SendScannerEventlog2Server(string ip, string port, PC pc, Scanner scanner, string key, out string apiodata)
        {
            // This starts from the flat scanner record and adds Model, SN and the local time as
            // yyyy/MM/dd HH:mm:ss.
            JObject request = ScannerJson(scanner, pc, key);
            request["Model"] = scanner.m_ScannerList[key].m_Model;
            request["SN"] = scanner.m_ScannerList[key].m_STATUS.m_SN;
            request["Time"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            return Post(ServerUrl(ip, port, Settings.API_scanner_eventlog), request.ToString(), out apiodata);
        }

        private static MySecurityKeys ParseKeys(string apiodata)
        {
            try
            {
                MySecurityKeys keys = JsonConvert.DeserializeObject<MySecurityKeys>(apiodata);
                // An answer without Security counts as no keys, the same as JSON that fails to
                // parse.
                return keys != null && keys.Security != null ? keys : null;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region 掃描器

        /// <summary>
        /// One flat JSON object, with no nested object, of the scanner's record and the PC's
        /// facts; the installed programs are one text of their names and versions. Model and SN
        /// are left to the job that it is merged into.
        /// </summary>
        public static string GetScannerJsonStr(Scanner scanner, PC pc, string key)
        {
            // Formatting.None writes the object on one line without indentation.
            return ScannerJson(scanner, pc, key).ToString(Formatting.None);
        }

        private static JObject ScannerJson(Scanner scanner, PC pc, string key)
        {
            ScannerItem item = scanner.m_ScannerList[key];
            PCINFO info = pc.m_PCInfo;
            return new JObject
            {
                ["FWVersion"] = item.m_FWVersion,
                ["DriverVersion"] = item.m_DriverVersion,
                ["ErrorCode"] = item.m_STATUS.m_ErrorCode,
                ["ErrorMessage"] = item.m_STATUS.m_ErrorMessage,
                ["UserName"] = info.UserName,
                ["MachineName"] = info.MachineName,
                ["UserDomainName"] = info.UserDomainName,
                ["ProcessorBits"] = info.ProcessorBits,
                ["ProcessorCount"] = info.ProcessorCount,
                ["PhysicalMemory"] = info.PhysicalMemory,
                ["OS_Name"] = info.OS_Name,
                ["OS_Bits"] = info.OS_Bits,
                ["OS_LCID"] = info.OS_LCID,
                ["Net_IP"] = info.Net_IP,
                ["Net_SubnetMask"] = info.Net_SubnetMask,
                ["InstalledAp"] = string.Join("; ", info.InstApList.Values.Select(ap => (ap.DisplayName + " " + ap.DisplayVersion).Trim()))
            };
        }

        /// <summary>
        /// True for the codes listed in the [HwError] section of the error-code file.
        /// </summary>
        public static bool CheckHwError(string code)
        {
            // Any non-empty value under the code's key counts as a hardware error. An absent key
            // reads as "", and an empty or null code gives false without reading the file.
            return !string.IsNullOrEmpty(code) && Afx.AfxReadIni("HwError", code, "", Settings.m_ScannerErrorCodeIni).Length > 0;
        }

        #endregion
    }
}
