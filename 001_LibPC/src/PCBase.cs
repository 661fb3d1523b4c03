/*
 * Plain data holders that CPublic fills. INSTAPINFO keeps one Uninstall registry entry as strings;
 * PCINFO keeps a machine snapshot with its installed programs. PCBase has no members.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace LibPC
{
    public class PCBase
    {
        public PCBase()
        {
            
        }     
    }

    /// <summary>
    /// 已安裝APP資訊
    /// </summary>
    public class INSTAPINFO
    {
        /// <summary>
        /// Every field starts as "", so a missing registry value and an empty one read the same.
        /// </summary>
        public string DisplayName = "";
        public string DisplayVersion = "";
        public string DriverType = "";
        public string InstallDate = "";
        public string InstallLocation = "";
        public string InstallSource = "";
        public string Language = "";
        public string LogFile = "";
        public string LogMode = "";
        public string ModifyPath = "";
        public string NoRepair = "";
        public string ProductGuid = "";
        public string Publisher = "";
        public string RegOwner = "";
        public string UninstallString = "";
        public string URLInfoAbout = "";
        public string Version = "";
        public string VersionMajor = "";
        public string VersionMinor = "";
        public string RegPath = "";
    }

    public class PCINFO
    {
        public string UserName;        
        public string MachineName;
        public string UserDomainName;
        public string ProcessorBits;
        public string ProcessorCount;
        public string PhysicalMemory;
        public string OS_Name;
        public string OS_Bits;
        public string OS_LCID;
        public string Net_IP;
        public string Net_SubnetMask;
        /// <summary>
        /// Keyed by DisplayName and refilled by GetRegInstData; when names collide, the first one
        /// found is kept.
        /// </summary>
        public Dictionary<string, INSTAPINFO> InstApList = new Dictionary<string, INSTAPINFO>();
        /// <summary>
        /// Null when no adapter qualified, in which case Net_IP and Net_SubnetMask are "".
        /// </summary>
        public System.Net.NetworkInformation.NetworkInterface NetInterface;
    }
}
