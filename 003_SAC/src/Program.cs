/*
 * Entry point of a Windows Forms client that runs command-line jobs, moves its own start to an
 * installed run path, or shows one main form. Main loads settings, parses arguments into
 * ArgsDictionary, and lets PreProcessArguments handle install, uninstall, quit and status-copy
 * switches before RunSetting. When the running executable is not Settings.m_ExeRunPath, it
 * forwards its arguments to that path, or copies staged files from m_NewFolder and starts it. At
 * the run path, ProcessArguments handles test, security-key, print, reset-log and scanner-report
 * jobs, sending JSON to a server or queueing it. A global mutex named from the Program type's GUID
 * keeps one UI instance, and the quit switch polls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;

using LibAfx;
using LibPC;
using LibScanner;
using LibJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SAC
{
    static class Program
    {
        /// <summary>
        /// Switch names used as ArgsDictionary keys; the dictionary ignores case, so -JOB and -job
        /// match.
        /// </summary>
        public static readonly string CMD_JSONFILE = "-jsonfile";
        public static readonly string CMD_MERGEJSON = "-mj";
        public static readonly string CMD_JOB = "-job";
        public static readonly string CMD_RESETLOG = "-resetlog";
        public static readonly string CMD_SEC = "-sec";
        public static readonly string CMD_OPF = "-outputfile";
        public static readonly string CMD_GSK = "-getsk";
        public static readonly string CMD_EXIT = "-quit";
        public static readonly string CMD_INST = "-inst";
        public static readonly string CMD_UNINST = "-uninst";
        public static readonly string CMD_GSS = "-gss";
        public static readonly string CMD_TEST = "-test";
        public static readonly string CMD_URL = "-url";

        /// <summary>
        /// Filled by ParseArguments; the first occurrence of a switch wins, and a switch given
        /// without a value maps to an empty string.
        /// </summary>
        public static Dictionary<string, string> ArgsDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        static void Main(string[] args)
        {
            // Must run before PreProcessArguments, whose branches read Settings paths and ini
            // locations.
            CPublic.LoadSetting();

            if (args.Length != 0)
            {
                ParseArguments(args, ArgsDictionary);
            }

            // True means an install, uninstall, quit or -gss switch was handled, so the process
            // ends before RunSetting and the UI.
            if (PreProcessArguments(args))
            {
                return;
            }

            CPublic.RunSetting();

            LoadDefaultSettings();

            // Case-insensitive path compare; a mismatch means this copy is not the one at the run
            // path.
            if (string.Compare(Application.ExecutablePath, Settings.m_ExeRunPath, true) != 0)
            {
                //如果是被檔案下載方式啟動
                if (args.Length != 0)
                {
                    // Passed as the last argument of CallProcessEx and set only when -getsk is
                    // present.
                    bool mIsInst = false;
                    //判斷是否為安裝啟動方式
                    if (ArgsDictionary.ContainsKey(CMD_GSK))
                    {
                        mIsInst = true;
                    }
                    // Forwards only the arguments: for "\"C:\a\SAC.exe\" -job:print", removing the
                    // path leaves "\"\" -job:print", and removing "\"\" " leaves "-job:print".
                    CPublic.CallProcessEx(Settings.m_ExeRunPath, Environment.CommandLine.Replace(Application.ExecutablePath, "").Replace("\"\" ", ""), mIsInst);
                    return;
                }
                //如果是被安裝軟體啟動
                
                //寫入指向安裝資料夾下主執行檔路徑
                Afx.AfxWriteIni("setting", "InstExe", Application.ExecutablePath, Settings.m_SacIni);
                //根據前版本與新版本判斷檔案數
                //目的:複製時不會因檔案還是keep住而導致檔案失敗
                if (Directory.GetFiles(Settings.m_NewFolder, "*", SearchOption.AllDirectories).Length != 0)
                {
                    //添舊換新
                    CPublic.ProcessXcopy(Settings.m_NewFolder, Settings.m_RunFolder);

                    // Clears the staging folder only when its path is longer than 10 characters,
                    // the same guard ClearAppData uses; a root such as C:\ (3 characters) is never
                    // cleared.
                    if (Settings.m_NewFolder.Length > 10)
                    {
                        CPublic.ClearFolder(Settings.m_NewFolder);
                    }
                }
                // Starts the run-path copy with no arguments, so it goes straight to the UI
                // branch.
                CPublic.CallProcessEx(Settings.m_ExeRunPath, "", false);
            }
            else
            {
                // ProcessArguments returns false for no recognized job, or -getsk without
                // -outputfile; then execution falls through to the UI.
                if (args.Length != 0 && ProcessArguments(args))
                {
                    if (Settings.m_LogMode) EventLog.Write("Quit");
                    return;
                }

                // Computed the same way in the -quit branch, so both name the same mutex.
                string mGUID = typeof(Program).GUID.ToString();

                // The "Global\\" prefix makes the mutex visible to processes in every session, not
                // only this one.
                using (Mutex mutex = new Mutex(false, "Global\\" + mGUID))
                {
                    //得到互斥鎖擁有權如果是false表示已經開啟
                    if (!mutex.WaitOne(0, false))
                    {
                        return;
                    }

                    // Both calls must come before any window is created, so they sit ahead of new
                    // Form1().
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    if (Settings.m_LogMode)
                    {
                        EventLog.Write("[" + "Info_Open UI" + "]");
                        EventLog.Write(string.Format("[" + "Info_ExecutablePath" + "]: {0}", Application.ExecutablePath));
                        EventLog.Write(string.Format("[" + "Info_DownloadFolder" + "]: {0}", Settings.m_DownloadFolder));
                        EventLog.Write(string.Format("[" + "Info_AP Version" + "]: {0}", Settings.m_ApVersion));
                    }
                    // Blocks until the form closes; the mutex stays owned for that whole time.
                    Application.Run(new Form1());
                    if (Settings.m_LogMode)
                    {
                        EventLog.Write("[" + "Info_Quit UI" + "]");
                    }
                }
            }
        }
        
        /// <summary>
        /// Handles switches that must act before RunSetting. Only the first matching branch runs,
        /// checked in the order -inst, -uninst, -quit, -gss. Each requires an empty value, so
        /// "-inst" or "-inst:" match but "-inst:x" does not. Returns true when a branch ran.
        /// </summary>
        static bool PreProcessArguments(string[] args)
        {
            if (ArgsDictionary.ContainsKey(CMD_INST) && string.IsNullOrEmpty(ArgsDictionary[CMD_INST]))
            {
                // Records the data folder, the SAC ini path and the current version in the config
                // file.
                Afx.AfxWriteIni("info", "AppDataPath", Settings.m_SacFolder, Settings.m_ConfigPath);
                Afx.AfxWriteIni("info", "AppIniPath", Settings.m_SacIni, Settings.m_ConfigPath);
                Afx.AfxWriteIni("info", "Version", CPublic.GetApVsersion(), Settings.m_ConfigPath);

                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_UNINST) && string.IsNullOrEmpty(ArgsDictionary[CMD_UNINST]))
            {
                try
                {
                    // Deletes .InstallLog and .InstallState files beside the executing assembly;
                    // the extension compare is case-sensitive, and any error is swallowed so
                    // uninstall continues.
                    string[] xlog = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

	                foreach (string s in xlog)
	                {
		                FileInfo fileInfo = new FileInfo(s);

		                // get the files which are .InstallLog and .InstallState type
		                if (fileInfo.Extension == ".InstallLog" || fileInfo.Extension == ".InstallState")
		                {
			                // then delete
			                File.Delete(s);
		                }
	                }
                }
                catch (Exception)
                { 
                }

                // Old per-user data is removed first, then the current data folder.
                ClearOldData();
                ClearAppData(Settings.m_SacFolder);

                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_EXIT) && string.IsNullOrEmpty(ArgsDictionary[CMD_EXIT]))
            {
                string mGUID = typeof(Program).GUID.ToString();

                // The same string yields the same message id system-wide, so running UI instances
                // can recognize the broadcast. RetVal is reused as the loop flag below.
                UInt32 RetVal = Settings.RegisterWindowMessage(Settings.SAC_TitleStr);

                // Every top-level window receives the quit message.
                Settings.SendNotifyMessage(Settings.HWND_BROADCAST, RetVal, 0, 0);

                // Polls once a second until this process can acquire the UI mutex, i.e. no other
                // process holds it. There is no time limit. If RegisterWindowMessage returned 0,
                // the continue reaches a false condition and the loop ends after one try.
                do
                {
                    Thread.Sleep(1000);
                    using (Mutex mInstanceCtrl = new Mutex(false, "Global\\" + mGUID))
                    {
                        //得到互斥鎖擁有權如果是false表示已經開啟
                        if (!mInstanceCtrl.WaitOne(0, false))
                        {
                            continue;
                        }
                        //Success
                        RetVal = 0;
                    }
                } while (RetVal != 0);

                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_GSS) && string.IsNullOrEmpty(ArgsDictionary[CMD_GSS]))
            {
                try
                {
                    // Reads ConnectServer from the SAC ini, with "0" when it is missing.
                    string mConnect = Afx.AfxReadIni("Status", "ConnectServer", "0", Settings.m_SacIni);
                    // The target ini is args[1], the second command-line argument, not the -gss
                    // value. When it is absent, the index exception is swallowed.
                    Afx.AfxWriteIni("Status", "ConnectServer", mConnect, args[1]);
                }
                catch (Exception)
                {
                }

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Runs the first matching job in the order -test, -getsk, -job:print, -resetlog,
        /// -jsonfile. Returns true when the process should exit afterwards. It returns false only
        /// when -getsk lacks -outputfile or no job switch matched.
        /// </summary>
        static bool ProcessArguments(string[] args)
        {
            if (Settings.m_LogMode)
            {
                EventLog.Write(string.Format("<command>: {0}", Environment.CommandLine));
                if (ArgsDictionary.ContainsKey(CMD_JSONFILE) && !string.IsNullOrEmpty(ArgsDictionary[CMD_JSONFILE]) && File.Exists(ArgsDictionary[CMD_JSONFILE]))
                {
                    // Logs the JSON on one line: CRLF pairs are removed and remaining LF
                    // characters become spaces.
                    EventLog.Write("<-jsonfile> JsonContent: " + File.ReadAllText(ArgsDictionary[CMD_JSONFILE], CPublic.GetFileEncoding(ArgsDictionary[CMD_JSONFILE])).Replace("\r\n", "").Replace('\n', ' '));
                }
            }
            if (ArgsDictionary.ContainsKey(CMD_TEST))
            {
                // -test needs -url and an existing, non-empty -jsonfile; otherwise it exits
                // without doing anything.
                if (!ArgsDictionary.ContainsKey(CMD_URL)) return true;
                if (!ArgsDictionary.ContainsKey(CMD_JSONFILE) || string.IsNullOrEmpty(ArgsDictionary[CMD_JSONFILE])) return true;
                if (!File.Exists(ArgsDictionary[CMD_JSONFILE])) return true;

                string apiodata = "";
                // The server reply in apiodata and the result are not used.
                CPublic.Test2Server(ArgsDictionary[CMD_URL], File.ReadAllText(ArgsDictionary[CMD_JSONFILE]), out apiodata);
                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_GSK))
            {
                if (!ArgsDictionary.ContainsKey(CMD_OPF) || string.IsNullOrEmpty(ArgsDictionary[CMD_OPF])) return false;

                // Removes any old output and creates an empty file, so no stale keys survive when
                // the server call below fails.
                File.Delete(ArgsDictionary[CMD_OPF]);
                using (StreamWriter mStreamWriter = new StreamWriter(ArgsDictionary[CMD_OPF], false, Encoding.Unicode)) { }

                string apiodata = "";
                MySecurityKeys mMySecurityKeys = null;
                // On failure the output file stays empty, but true is still returned so no UI
                // opens.
                if (CPublic.GetSecurityKeys(Settings.m_ServerIP, Settings.m_ServerPort, out apiodata, out mMySecurityKeys))
                {
                    Afx.AfxWriteIni("ocr", "Enabled", mMySecurityKeys.Security.Enabled.ToString(), ArgsDictionary[CMD_OPF]);
                    Afx.AfxWriteIni("ocr", "UploadFile", mMySecurityKeys.Security.UploadFile.ToString(), ArgsDictionary[CMD_OPF]);
                    Afx.AfxWriteIni("ocr", "LocaleID", mMySecurityKeys.Security.LocaleID, ArgsDictionary[CMD_OPF]);
                    Afx.AfxWriteIni("ocr", "Keys", mMySecurityKeys.Security.Keys, ArgsDictionary[CMD_OPF]);
                }
                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_JOB) && ArgsDictionary[CMD_JOB].ToLower() == "print")
            {
                if (!ArgsDictionary.ContainsKey(CMD_JSONFILE) || string.IsNullOrEmpty(ArgsDictionary[CMD_JSONFILE])) return true;
                if (!File.Exists(ArgsDictionary[CMD_JSONFILE])) return true;

                string apiodata = "";
                CPublic.SendScannerJob2Server(File.ReadAllText(ArgsDictionary[CMD_JSONFILE]), out apiodata);

                // The job file is deleted whether or not the send succeeded.
                if (File.Exists(ArgsDictionary[CMD_JSONFILE])) File.Delete(ArgsDictionary[CMD_JSONFILE]);
                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_RESETLOG))
            {
                if (!ArgsDictionary.ContainsKey(CMD_JSONFILE) || string.IsNullOrEmpty(ArgsDictionary[CMD_JSONFILE])) return true;
                if (!File.Exists(ArgsDictionary[CMD_JSONFILE])) return true;

                string apiodata = "";
                CPublic.SendScannerResetlog2Server(Settings.m_ServerIP, Settings.m_ServerPort, File.ReadAllText(ArgsDictionary[CMD_JSONFILE]), out apiodata);

                // Same as print: the input file is removed regardless of the server result.
                if (File.Exists(ArgsDictionary[CMD_JSONFILE])) File.Delete(ArgsDictionary[CMD_JSONFILE]);
                return true;
            }
            else if (ArgsDictionary.ContainsKey(CMD_JSONFILE) && !string.IsNullOrEmpty(ArgsDictionary[CMD_JSONFILE]))
            {
                string apiodata = "";
                string mErrorCode = "";
                string mErrorMsg = "";
                string mModel = "";
                string mSerialNumber = "";
                string mHostName = "";
                string mScannerKey = "";
                string mJsonContent = "";
                string mMatchedKey = "";

                // Counters stay 0 unless present in the JSON; only a positive one triggers the job
                // send below.
                Int32 mDI_PadScanCount = 0;
                Int32 mDI_ADFSingleModeScanCount = 0;
                Int32 mDI_ADFDuplexModeScanCount = 0;
                Int32 mDI_FlatbedScanCount = 0;
                Int32 mDI_RollerCount = 0;
                Int32 mDI_MultifeedCount = 0;
                Int32 mDI_JamCount = 0;
                Int32 mDI_ReverseRollerCount = 0;
                Int32 mDI_PickupRollerCount = 0;
                Int32 mDI_FrictionRollerCount = 0;
                
                Scanner mScanner = null;
                PC mPC = null;

                if (!File.Exists(ArgsDictionary[CMD_JSONFILE])) return true;

                mScanner = new Scanner();
                mPC = new PC();
                mPC.m_FilterApStr = Settings.SAC_DefaultSupportAp;
                mPC.GetPCInfo();
                try
                {
                    // Any failure here (bad JSON, a non-integer count, missing Model or SN) lands
                    // in the empty catch. Values parsed so far are kept, and the scanner list may
                    // stay empty.
                    JObject o = JObject.Parse(File.ReadAllText(ArgsDictionary[CMD_JSONFILE], CPublic.GetFileEncoding(ArgsDictionary[CMD_JSONFILE])));

                    if (o["Model"] != null) mModel = o["Model"].ToString();
                    if (o["SN"] != null) mSerialNumber = o["SN"].ToString();
                    if (o["HostName"] != null) mHostName = o["HostName"].ToString();

                    // Int32.Parse throws on values such as "12.5" or anything above 2147483647.
                    if (o["DI_PadScanCount"] != null) mDI_PadScanCount = Int32.Parse(o["DI_PadScanCount"].ToString());
                    if (o["DI_ADFSingleModeScanCount"] != null) mDI_ADFSingleModeScanCount = Int32.Parse(o["DI_ADFSingleModeScanCount"].ToString());
                    if (o["DI_ADFDuplexModeScanCount"] != null) mDI_ADFDuplexModeScanCount = Int32.Parse(o["DI_ADFDuplexModeScanCount"].ToString());
                    if (o["DI_FlatbedScanCount"] != null) mDI_FlatbedScanCount = Int32.Parse(o["DI_FlatbedScanCount"].ToString());
                    if (o["DI_RollerCount"] != null) mDI_RollerCount = Int32.Parse(o["DI_RollerCount"].ToString());
                    if (o["DI_MultifeedCount"] != null) mDI_MultifeedCount = Int32.Parse(o["DI_MultifeedCount"].ToString());
                    if (o["DI_JamCount"] != null) mDI_JamCount = Int32.Parse(o["DI_JamCount"].ToString());
                    if (o["DI_ReverseRollerCount"] != null) mDI_ReverseRollerCount = Int32.Parse(o["DI_ReverseRollerCount"].ToString());
                    if (o["DI_PickupRollerCount"] != null) mDI_PickupRollerCount = Int32.Parse(o["DI_PickupRollerCount"].ToString());
                    if (o["DI_FrictionRollerCount"] != null) mDI_FrictionRollerCount = Int32.Parse(o["DI_FrictionRollerCount"].ToString());
                    if (o["EX_ErrorCode"] != null) mErrorCode = o["EX_ErrorCode"].ToString();
                    if (o["EX_ErrorMessage"] != null) mErrorMsg = o["EX_ErrorMessage"].ToString();

                    // Default key joins model and serial number, e.g. "X1" and "123" give
                    // "X1_123".
                    mScannerKey = string.Format("{0}_{1}", mModel, mSerialNumber);
                    if (!mScanner.LoadScannerData(o["Model"].ToString(), o["SN"].ToString()))
                    {
                        // The fallback lookup returns a key string; a non-empty one replaces the
                        // default key and is remembered for the SN rewrite below.
                        mMatchedKey = mScanner.LoadScannerDataEx(o["Model"].ToString(), o["SN"].ToString());
                        if (!string.IsNullOrEmpty(mMatchedKey))
                        {
                            try
                            {
                                mScannerKey = mMatchedKey;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (Settings.m_LogMode) EventLog.Write(string.Format("Search Model: {0} ({1})", mModel, mSerialNumber));
                // No scanner data was loaded, so resources are freed, the input deleted, and the
                // job ends.
                if (mScanner.m_ScannerList.Count < 1)
                {
                    if (mPC != null) mPC.Free();
                    if (mScanner != null) mScanner.Free();
                    if (File.Exists(ArgsDictionary[CMD_JSONFILE])) File.Delete(ArgsDictionary[CMD_JSONFILE]);
                    if (Settings.m_LogMode) EventLog.Write(string.Format("Search Model: Failed!"));
                    return true;
                }
                if (ArgsDictionary.ContainsKey(CMD_MERGEJSON))
                {
                    try
                    {
                        mJsonContent = File.ReadAllText(ArgsDictionary[CMD_JSONFILE], CPublic.GetFileEncoding(ArgsDictionary[CMD_JSONFILE]));
                        if (ArgsDictionary.ContainsKey(CMD_SEC))
                        {
                            // Splices two JSON texts as strings. TrimEnd strips every trailing '}'
                            // from the input, and Replace removes every '{' from the scanner JSON.
                            // Without -sec, {"a":1} and {"b":2} become {"a":1,"b":2}. With -sec,
                            // one brace is added back for input ending in a nested object:
                            // {"OCR":{"x":1}} gives {"OCR":{"x":1},"b":2}.
                            mJsonContent = mJsonContent.Trim().TrimEnd(new char[] { '}' }) + "}," + CPublic.GetScannerJsonStr(mScanner, mPC, mScannerKey).Replace("{", "");
                        }
                        else
                        {
                            mJsonContent = mJsonContent.Trim().TrimEnd(new char[] { '}' }) + "," + CPublic.GetScannerJsonStr(mScanner, mPC, mScannerKey).Replace("{", "");
                        }

                        if (!string.IsNullOrEmpty(mMatchedKey))
                        {
                            try
                            {
                                // SN becomes the part of the matched key after its first '_':
                                // "X1_ABC_9" gives "ABC_9".
                                MyJob mMyJobTemp = JsonConvert.DeserializeObject<MyJob>(mJsonContent);
                                mMyJobTemp.SN = mMatchedKey.Split(new string[] { "_" }, 2, StringSplitOptions.RemoveEmptyEntries)[1];
                                mJsonContent = JsonConvert.SerializeObject(mMyJobTemp, Formatting.Indented);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception exd)
                    {
                        EventLog.Write(exd.Message);
                        if (mPC != null) mPC.Free();
                        if (mScanner != null) mScanner.Free();
                        return true;
                    }
                    finally
                    {
                        // Runs even when merging fails, so later steps work only from mJsonContent
                        // and never reread the file.
                        if (File.Exists(ArgsDictionary[CMD_JSONFILE])) File.Delete(ArgsDictionary[CMD_JSONFILE]);
                    }
                }
                else
                {
                    // File.ReadAllText detects the same byte order marks as GetFileEncoding and
                    // falls back to UTF-8 as it does.
                    mJsonContent = File.ReadAllText(ArgsDictionary[CMD_JSONFILE]);
                }
                try
                {
                    string smsg = "";
                    // The ping result and server info go into Settings; a throw leaves them as
                    // they were and does not stop the job.
                    Settings.m_PingServer = CPublic.ApiPing(Settings.m_ServerIP, Settings.m_ServerPort, mPC, out smsg, out Settings.m_ServerInfo);
                }
                catch
                { 
                }
                try
                {
                    // Security path: the same JSON is read as two models. Files are uploaded only
                    // when the send succeeds and OCR.UploadFile equals "true" in any case. The
                    // method then returns, skipping job, status and event-log steps. A throw
                    // instead falls through to those steps.
                    if (ArgsDictionary.ContainsKey(CMD_SEC))
                    {
                        string ocredjobData;
                        MySecurityKeys jsonkeys = null;
                        MyOcredjobJson myOcredjob = JsonConvert.DeserializeObject<MyOcredjobJson>(mJsonContent);
                        MyUploadfile myUploadfile = JsonConvert.DeserializeObject<MyUploadfile>(mJsonContent);
                        if (CPublic.SendScannerOcredjob(Settings.m_ServerIP, Settings.m_ServerPort, JsonConvert.SerializeObject(myOcredjob, Newtonsoft.Json.Formatting.Indented), out ocredjobData, out jsonkeys))
                        {
                            if (myUploadfile.OCR.UploadFile.ToLower() == "true")
                            {
                                CPublic.UploadFiles(Settings.m_ServerIP, Settings.m_ServerPort, jsonkeys.Security.FileUrl, myUploadfile);
                            }
                        }
                        if (mPC != null) mPC.Free();
                        if (mScanner != null) mScanner.Free();
                        File.Delete(ArgsDictionary[CMD_JSONFILE]);
                        return true;
                    }
                }
                catch
                {
                }
                try
                {
                    // The job is sent only when at least one counter is positive.
                    if (mDI_PadScanCount > 0 || mDI_ADFSingleModeScanCount > 0 || mDI_ADFDuplexModeScanCount > 0 || mDI_FlatbedScanCount > 0 || mDI_RollerCount > 0 || mDI_MultifeedCount > 0 || mDI_JamCount > 0 || mDI_ReverseRollerCount > 0 || mDI_PickupRollerCount > 0 || mDI_FrictionRollerCount > 0)
                    {
                        apiodata = "";
                        // Without a reachable server or server info, the JSON is written to the
                        // queue folder instead. It is named by the current time to the second and
                        // written as UTF-16.
                        if (!Settings.m_PingServer || Settings.m_ServerInfo == null)
                        {
                            File.WriteAllText(string.Format(@"{0}\{1}.json", Settings.m_JobQueueFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss")), mJsonContent, Encoding.Unicode);
                        }
                        else if (!CPublic.SendScannerJob2Server(mJsonContent, out apiodata))
                        {
                            // A failed send is queued the same way.
                            File.WriteAllText(string.Format(@"{0}\{1}.json", Settings.m_JobQueueFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss")), mJsonContent, Encoding.Unicode);
                        }
                    }
                }
                catch
                {
                    // Any exception while sending also queues the JSON.
                    File.WriteAllText(string.Format(@"{0}\{1}.json", Settings.m_JobQueueFolder, DateTime.Now.ToString("yyyyMMdd_HHmmss")), mJsonContent, Encoding.Unicode);
                }

                try
                {
                    // Status is sent only for a non-empty code other than "0". A non-numeric code,
                    // or a key missing from m_ScannerList, throws and is swallowed.
                    if (!string.IsNullOrEmpty(mErrorCode) && mErrorCode != "0")
                    {
                        apiodata = "";
                        mScanner.m_ScannerList[mScannerKey].m_STATUS.m_ErrorCode = long.Parse(mErrorCode);
                        mScanner.m_ScannerList[mScannerKey].m_STATUS.m_ErrorMessage = mErrorMsg;
                        CPublic.SendScannerStatus2Server(Settings.m_ServerIP, Settings.m_ServerPort, mScanner.m_ScannerList[mScannerKey].m_STATUS.m_SN, mPC, mScanner, mScannerKey, out apiodata);
                    }
                }
                catch
                {
                }
                try
                {
                    // The event log needs the same non-zero code and, in addition, CheckHwError to
                    // accept it.
                    if (CPublic.CheckHwError(mErrorCode) && !string.IsNullOrEmpty(mErrorCode) && mErrorCode != "0")
                    {
                        apiodata = "";
                        mScanner.m_ScannerList[mScannerKey].m_STATUS.m_ErrorCode = long.Parse(mErrorCode);
                        mScanner.m_ScannerList[mScannerKey].m_STATUS.m_ErrorMessage = mErrorMsg;
                        CPublic.SendScannerEventlog2Server(Settings.m_ServerIP, Settings.m_ServerPort, mPC, mScanner, mScannerKey, out apiodata);
                    }
                }
                catch
                {
                }

                // Final cleanup shared by every path that reaches the end of this branch.
                if (mPC != null) mPC.Free();
                if (mScanner != null) mScanner.Free();
                if (File.Exists(ArgsDictionary[CMD_JSONFILE])) File.Delete(ArgsDictionary[CMD_JSONFILE]);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns each argument into a switch/value pair. The split happens at the first colon only,
        /// so "-jsonfile:C:\a.json" gives "-jsonfile" and "C:\a.json". For duplicate switches, the
        /// first one wins.
        /// </summary>
        static void ParseArguments(string[] args, Dictionary<string, string> argsDictionary)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Contains(":"))
                {
                    //Split to two splits as command:value
                    string[] mSplits = args[i].Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // Guards against a split that leaves no parts at all.
                    if (mSplits.Length >= 1)
                    {
                        //First is command
                        string mCommand = mSplits[0].Trim().Trim(new char[] { '\"', '\'' });
                        if (!argsDictionary.ContainsKey(mCommand))
                        {
                            if (mSplits.Length == 2)
                            {
                                //Second is value
                                argsDictionary.Add(mCommand, mSplits[1].Trim().Trim(new char[] { '\"', '\'' }));
                            }
                            else if (mSplits.Length == 1)
                            {
                                // "-quit:" has its empty part removed, so it is stored with an
                                // empty value just like a bare "-quit".
                                argsDictionary.Add(mCommand, "");
                            }
                        }
                    }
                }
                else
                {
                    //Get command
                    string mCommand = args[i].Trim();
                    if (!argsDictionary.ContainsKey(mCommand))
                    {
                        argsDictionary.Add(mCommand, "");
                    }
                }
            }
        }
        
        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role; any
        /// exception gives false.
        /// </summary>
        static bool CheckIdentity()
        {
            try
            {
                System.Security.Principal.WindowsIdentity current = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(current);
                Application.EnableVisualStyles();
                //判斷目前用戶ID
                if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                {
                    // Admin
                    return true;
                }
            }
            catch
            { 
            }
            return false;
        }
        
        //Clear APP Data
        static void ClearAppData(string m_Path)
        {
            // Acts only on existing paths longer than 10 characters. Contents are cleared first
            // because Directory.Delete without recursion fails on a non-empty folder, and that
            // failure is swallowed.
            if (m_Path.Length > 10 && Directory.Exists(m_Path))
            {
                try
                {
                    //Remove all files and folders
                    CPublic.ClearFolder(m_Path);

                    Directory.Delete(m_Path);
                }
                catch (Exception)
                {  
                }

            }
        }

        //Load default settings from the config file
        static void LoadDefaultSettings()
        {
            // Seeds the SAC ini only when it does not exist yet, so later changes to the config
            // defaults do not override existing user settings.
            if (!File.Exists(Settings.m_SacIni))
            {
                //Load Enable,Lock
                Afx.AfxWriteIni("Server", "Enable", 
                    Afx.AfxReadIni("Default", "Enable", Settings.SAC_DefaultEnable, Settings.m_ConfigPath),Settings.m_SacIni);
                // Enable and Lock come from the config's Default section, with built-in defaults
                // when missing.
                Afx.AfxWriteIni("Server", "Lock", 
                    Afx.AfxReadIni("Default", "Lock", Settings.SAC_DefaultLock, Settings.m_ConfigPath), Settings.m_SacIni);

                //Load IP & Port
                string strIP = Afx.AfxReadIni("Default", "IP", Settings.m_ServerIP, Settings.m_ConfigPath);
                string strPort = Afx.AfxReadIni("Default", "Port", Settings.m_ServerPort, Settings.m_ConfigPath);
                // An empty IP or port read from the config falls back to the values already in
                // Settings.
                if (string.IsNullOrEmpty(strIP))
                    strIP = Settings.m_ServerIP;
                if (string.IsNullOrEmpty(strPort))
                    strPort = Settings.m_ServerPort;

                Afx.AfxWriteIni("Server", "IP", strIP, Settings.m_SacIni);
                Afx.AfxWriteIni("Server", "Port", strPort, Settings.m_SacIni);
            }
        }

        static void ClearOldData()
        {
            // Per-user folder under ApplicationData; cleanup runs only when it exists.
            string mRoamingFolder = string.Format(@"{0}\Scanner Admin Client", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            if (Directory.Exists(mRoamingFolder))
            {
                // Kills other processes named SAC whose executable path differs from this one,
                // compared lower-cased. Reading MainModule can throw, for example on access
                // denied, and such processes are skipped.
                foreach (Process p in Process.GetProcessesByName("SAC"))
                {
                    try
                    {
                        string mSelfPath = Application.ExecutablePath.ToLower();
                        string mProcessPath = p.MainModule.FileName.ToLower();
                        if (mSelfPath != mProcessPath && p.Id != Process.GetCurrentProcess().Id)
                        {
                            p.Kill();
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
                // Gives killed processes time to release files before the folder is deleted.
                Thread.Sleep(1000);

                ClearAppData(mRoamingFolder);
            }
        }
    }
}
