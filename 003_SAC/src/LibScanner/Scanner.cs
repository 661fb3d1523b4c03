using System;
using System.Collections.Generic;
using System.IO;
using LibAfx;
using SAC;

namespace LibScanner
{
    public class STATUS
    {
        public string m_SN = "";
        public long m_ErrorCode;
        public string m_ErrorMessage = "";
    }

    public class ScannerItem
    {
        public string m_Model = "";
        public string m_FWVersion = "";
        public string m_DriverVersion = "";
        public STATUS m_STATUS = new STATUS();
    }

    /// <summary>
    /// The scanners' records that their drivers leave on the PC: one INI file a scanner in
    /// Settings.m_ScannerFolder, named Model_SN.ini, with Model, SN, FWVersion and DriverVersion in
    /// its [Scanner] section.
    /// </summary>
    public class Scanner
    {
        /// <summary>
        /// The loaded records, keyed "Model_SN".
        /// </summary>
        public Dictionary<string, ScannerItem> m_ScannerList = new Dictionary<string, ScannerItem>();

        /// <summary>
        /// Loads the record of this model and serial number; false when there is none.
        /// </summary>
        public bool LoadScannerData(string model, string sn)
        {
            return Load(Path.Combine(Settings.m_ScannerFolder, String.Format("{0}_{1}.ini", model, sn))) != "";
        }

        /// <summary>
        /// Loads the first record of the model, in any letter case, whose serial number contains sn
        /// and returns its key, or "" when there is none.
        /// </summary>
        public string LoadScannerDataEx(string model, string sn)
        {
            if (!Directory.Exists(Settings.m_ScannerFolder))
                return "";

            foreach (string file in Directory.GetFiles(Settings.m_ScannerFolder, "*.ini"))
            {
                if (String.Equals(Afx.AfxReadIni("Scanner", "Model", "", file), model, StringComparison.OrdinalIgnoreCase) &&
                    Afx.AfxReadIni("Scanner", "SN", "", file).Contains(sn))
                {
                    return Load(file);
                }
            }
            return "";
        }

        /// <summary>
        /// Drops the loaded records; no file stays open.
        /// </summary>
        public void Free()
        {
            m_ScannerList.Clear();
        }

        private string Load(string file)
        {
            if (!File.Exists(file))
                return "";

            ScannerItem item = new ScannerItem();
            item.m_Model = Afx.AfxReadIni("Scanner", "Model", "", file);
            item.m_STATUS.m_SN = Afx.AfxReadIni("Scanner", "SN", "", file);
            item.m_FWVersion = Afx.AfxReadIni("Scanner", "FWVersion", "", file);
            item.m_DriverVersion = Afx.AfxReadIni("Scanner", "DriverVersion", "", file);

            string key = String.Format("{0}_{1}", item.m_Model, item.m_STATUS.m_SN);
            m_ScannerList[key] = item;
            return key;
        }
    }
}
