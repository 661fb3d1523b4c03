/*
 * Holds process-wide settings as static fields: Win32 message and menu constants, user32 imports
 * for the system menu, registered messages and window lookup, default server values kept as
 * strings, and mutable state for login, timing intervals, server address, API relative paths and
 * file paths. The class declares no methods, so all behavior lives in whatever code reads and
 * writes these fields. Fields without an initializer start at their type default: zero for the
 * intervals and m_RwmID, false for the flags, and null for strings and objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Diagnostics;

using LibJson;
using LibScanner;

namespace SAC
{
    /// <summary>
    /// Being static, the class cannot be instantiated, and every field is one copy shared by the
    /// whole process; nothing here guards against concurrent writes from different threads.
    /// </summary>
    static public class Settings
    {
        #region 系統訊息宣告
        // 廣播訊息
        public const int HWND_BROADCAST = 0xffff;
        // 關機前的訊息
        public const int WM_QUERYENDSESSION = 0x0011;
        // Windows結束時的訊息
        public const int WM_ENDSESSION = 0x0016;
        // 電源廣播訊息
        public const int WM_POWERBROADCAST = 0x0218;
        // 休眠訊息代號
        public const int PBT_APMSUSPEND = 0x0004;

        // 擷取訊息
        public const int WM_SYSCOMMAND = 0x0112;
        // 關閉訊息
        public const int WM_CLOSE = 0x0010;

        // 加入字串訊息
        public const int MF_STRING = 0x0000;
        // 加入分隔線
        public const int MF_SEPARATOR = 0x00000800;

        // 自訂的Menu和觸發時的訊息ID
        public const int SYSMENU_SETTING_ID = 0x0001;
        #endregion

        #region win32 API
        // 取得工作管理員Menu的WIN32 API
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        // 代表加入Menu項目
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);
        /// <summary>
        /// MF_STRING is 0, which is also the value of MF_BYCOMMAND, so passing only these flags
        /// makes Windows read uPosition as an existing item's command ID rather than as a
        /// zero-based index. For example, passing 3 inserts before the item whose ID is 3, not
        /// before the fourth item.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool InsertMenu(IntPtr hMenu, int uPosition, int uFlags, int uIDNewItem, string lpNewItem);
        // 用來建立"訊息代號"("記分板"的訊息代號)
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static uint RegisterWindowMessage(string lpString);
        // 發訊，相同的windows message如果在一短時間內sendMessage太很可能會造成執行緒處理訊息重複或順序與傳送進去的次序無法吻合，改為SendNotifyMessage。
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static bool SendNotifyMessage(int hWnd, uint Msg, int wParam, int lParam);
        /// <summary>
        /// Passing IntPtr.Zero as parentHandle and childAfter searches top-level windows from the
        /// first one, and a null className or windowTitle matches any value. The result is an
        /// IntPtr, while SendNotifyMessage above takes an int handle, so a found handle must be
        /// converted before it can be passed there.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public extern static IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, string windowTitle);
        #endregion

        /// <summary>
        /// WM_ SAC Event ID
        /// </summary>
        static public uint m_RwmID;

        /// <summary>Windows Title</summary>
        static public readonly string SAC_TitleStr = "A+ Manager Client";

        /// <summary>SAC Net ID</summary>
        static public readonly string SAC_NetID = "SAC";

        /// <summary>Default Support Ap</summary>
        static public readonly string SAC_DefaultSupportAp = string.Format("virtual scanner link, Button Manager V2, AVScan X, PaperAir, {0}", SAC_TitleStr);
        /// <summary>背景顏色</summary>
        static public readonly Color SAC_DefBackgroundColor = Color.White;
        /// <summary>文字顏色</summary>
        static public readonly Color SAC_DefTextColor = Color.Black;

        #region Memory const
        /// <summary>
        /// The default address already includes the https scheme, and the port is kept separately
        /// in SAC_DefaultPort, so a full URL is formed by joining the two, for example with a
        /// colon.
        /// </summary>
        static public readonly string SAC_DefaultIP = "https://server1.manager.example";
        /// <summary>
        /// The port is kept as text to match the string type of m_ServerPort; it must be parsed if
        /// a numeric port is needed.
        /// </summary>
        static public readonly string SAC_DefaultPort = "443";
        /// <summary>
        /// Stored as text in the same form bool.ToString() produces, so bool.Parse on it gives true
        /// and the value can round-trip with the m_Lock flag.
        /// </summary>
        static public readonly string SAC_DefaultLock = "True";
        /// <summary>
        /// Same text form as SAC_DefaultLock; bool.Parse on it gives true, matching the
        /// m_EnableServer flag.
        /// </summary>
        static public readonly string SAC_DefaultEnable = "True";

        // 目前登入狀態
        static public bool m_Login;

        // 更新LOCAL資訊間隔
        static public uint m_UpdateLocalInfoTime;

        // 更新SERVER資訊間隔
        static public uint m_SendServerTime;

        // 下載資訊間隔
        static public uint m_DownloadInfoTime;

        // 確認SERVER是否有訊息
        static public uint m_PingServerTime;

        // 是否啟用SERVER
        static public bool m_EnableServer;

        // 是否LOCK工作管理員
        static public bool m_Lock;

        // 是否啟用LOG模式
        static public bool m_LogMode;

        // Server IP
        static public string m_ServerIP;

        // Server Port
        static public string m_ServerPort;

        // Server EsServer Url
        static public string m_EsServerUrl;

        // 更新訊息
        static public UpdateInfo m_UpdateInfo;

        // MyDownload
        static public MyDownload m_MyDownloadList;

        // 取得伺服器回應的訊息
        static public MyMessage m_ServerInfo;

        // 確認SERVER是否有訊息
        static public bool m_PingServer;

        // 客戶端IP
        static public string m_ClientIP;
        #endregion

        #region API 相對路徑
        // Hello
        static public string API_sys_hello;

        // User Auth
        static public string API_user_auth;

        // Scanner pc
        static public string API_scanner_pc;

        // Scanner job
        static public string API_scanner_job;

        // Scanner status
        static public string API_scanner_status;

        // Scanner Eventlog
        static public string API_scanner_eventlog;

        // Scanner Resetlog
        static public string API_scanner_resetlog;

        // Scanner Update
        static public string API_scanner_updatefiles;

        // Scanner Download
        static public string API_scanner_download;

        // Scanner UpdateFileUsage
        static public string API_scanner_updatefileusage;
        
        // Security keys
        static public string API_security_keys;

        // Scanner OCRed job
        static public string API_scanner_ocredjob;
        #endregion

        #region Sac file path
        // SAC資料夾
        public static string m_SacFolder = null;

        // SAC Event資料夾
        public static string m_SacEventFolder = null;

        // SAC Log資料夾
        public static string m_SacLogFolder = null;

        // SAC ini
        public static string m_SacIni = null;

        // Config
        public static string m_ConfigPath = null;

        // 今天的Manager EventLog
        public static string m_SacTodayEventFile = null;

        // ErrorCode
        public static string m_ScannerErrorCodeIni = null;

        // UserLog
        public static string m_DebugFilePath = null;

        // JobQueue
        public static string m_JobQueueFolder = null;

        // Download
        public static string m_DownloadFolder = null;

        // Scanner records
        public static string m_ScannerFolder = null;

        // 7Zip
        public static string m_7ZipPath = null;

        // Language
        public static string m_LanguageFolder = null;
        /// <summary>
        /// Like every path field in this region it starts as null, so any code that builds paths
        /// from it must run after it is assigned. Path.Combine throws ArgumentNullException when
        /// given a null argument.
        /// </summary>
        public static string m_LanguageFile = null;

        // 執行檔路徑
        public static string m_ExeRunPath = null;

        // 執行Run資料夾
        public static string m_RunFolder = null;

        // 執行New資料夾
        public static string m_NewFolder = null;

        // SAC版本
        public static string m_ApVersion = null;
        #endregion
    }
}
