/*
 * Collects a snapshot of the local Windows machine into a caller's PCINFO: user and machine names,
 * processor and memory, OS details from WMI, one network adapter with its IPv4 address and mask,
 * and installed programs from the HKLM Uninstall key, filtered by a token string. GetInfo and
 * GetRegInstData fill separate parts of PCINFO and can be called independently. UpdateNetCardInfo
 * redoes only the network part. Each private helper catches its own failures and returns a
 * fallback ("" or "32"), so one field can be empty while the others are filled.
 */
using Microsoft.Win32;
using System;
using System.Net;
using System.Management;

namespace LibPC
{
    class CPublic
    {       
        /// <summary>
        /// PCINFO is a class, so the caller sees these field writes through the same object; ref
        /// would only matter if the reference itself were reassigned, which it is not here.
        /// InstApList is not touched.
        /// </summary>
        public static void GetInfo(ref PCINFO m_PCINFO)
        {
            m_PCINFO.UserName = Environment.UserName;
            m_PCINFO.MachineName = Environment.MachineName;                         
            m_PCINFO.UserDomainName = Environment.UserDomainName;            
            m_PCINFO.ProcessorBits = GetProcessorBits();
            m_PCINFO.ProcessorCount = Environment.ProcessorCount.ToString();
            m_PCINFO.PhysicalMemory = GetPhysicalMemorySize();
            m_PCINFO.OS_Name = GetOS_Name();
            m_PCINFO.OS_Bits = GetOS_Bits();
            // The LCID of the current culture as decimal text, e.g. "1033" for en-US.
            m_PCINFO.OS_LCID = System.Globalization.CultureInfo.CurrentCulture.LCID.ToString();
            // Stored first because the next two lines read it back from m_PCINFO; when no adapter
            // qualifies it is null and both of them become "".
            m_PCINFO.NetInterface = GetActiveNetworkInterface();
            m_PCINFO.Net_IP = GetNetInfo(m_PCINFO.NetInterface, 1);
            m_PCINFO.Net_SubnetMask = GetNetInfo(m_PCINFO.NetInterface, 2);
        }

        /// <summary>
        /// Rebuilds InstApList from the subkeys of the Uninstall key, keeping a program only when
        /// its DisplayName occurs, ignoring case, somewhere inside m_TokenStr. The token is
        /// searched, not split: for a token "office;chrome", DisplayName "Chrome" lowers to
        /// "chrome", which the token contains, so it is kept.
        /// </summary>
        public static void GetRegInstData(string m_TokenStr, ref PCINFO m_PCINFO)
        {            
            RegistryKey rkST = null;          
            string strFilterPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            try
            {
                // ReadSubTree with ExecuteKey asks for read access only, so no write rights on
                // HKLM are needed.
                rkST = Registry.LocalMachine.OpenSubKey(strFilterPath,
                                                            RegistryKeyPermissionCheck.ReadSubTree,
                                                            System.Security.AccessControl.RegistryRights.ExecuteKey);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // This return comes before the Clear below, so a failed open leaves the caller's
            // previous InstApList as it was.
            if (rkST == null)
                return;

            string[] strSubKeyNames = null;
            try
            {
                strSubKeyNames = rkST.GetSubKeyNames();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // Each program's key is opened from LocalMachine below, so the Uninstall key is done.
            rkST.Close();

            // Cleared only after the subkey names were read, so each call that gets this far
            // replaces the earlier result instead of appending to it.
            m_PCINFO.InstApList.Clear();
            foreach (string strSubKey in strSubKeyNames)
            {
                RegistryKey rkSub = null;
                INSTAPINFO m_InstApInfo = new INSTAPINFO();
                // Per-key try: if one key fails, for example OpenSubKey returns null and GetValue
                // then throws, it is logged and the loop moves on to the next key.
                try
                {
                    // The name check is case-sensitive, so only a subkey spelled exactly
                    // "Properties" is skipped.
                    if (strSubKey.Equals("Properties"))
                        continue;

                    rkSub = Registry.LocalMachine.OpenSubKey(strFilterPath + @"\" + strSubKey,
                                            RegistryKeyPermissionCheck.ReadSubTree,
                                            System.Security.AccessControl.RegistryRights.ExecuteKey);

                    // Entries without a DisplayName value are left out, so every stored entry has
                    // the name it is indexed by.
                    if (rkSub.GetValue("DisplayName") == null)
                        continue;                    

                    // Each value below is copied as its ToString() text, or "" when absent; a
                    // DWORD value such as 5 arrives as "5".
                    if (rkSub.GetValue("DisplayName") != null)
                        m_InstApInfo.DisplayName = rkSub.GetValue("DisplayName").ToString();
                    else m_InstApInfo.DisplayName = "";

                    if (rkSub.GetValue("DisplayVersion") != null)
                        m_InstApInfo.DisplayVersion = rkSub.GetValue("DisplayVersion").ToString();
                    else m_InstApInfo.DisplayVersion = "";

                    if (rkSub.GetValue("DriverType") != null)
                        m_InstApInfo.DriverType = rkSub.GetValue("DriverType").ToString();
                    else m_InstApInfo.DriverType = "";

                    if (rkSub.GetValue("InstallDate") != null)
                        m_InstApInfo.InstallDate = rkSub.GetValue("InstallDate").ToString();
                    else m_InstApInfo.InstallDate = "";

                    if (rkSub.GetValue("InstallLocation") != null)
                        m_InstApInfo.InstallLocation = rkSub.GetValue("InstallLocation").ToString();
                    else m_InstApInfo.InstallLocation = "";

                    if (rkSub.GetValue("InstallSource") != null)
                        m_InstApInfo.InstallSource = rkSub.GetValue("InstallSource").ToString();
                    else m_InstApInfo.InstallSource = "";

                    if (rkSub.GetValue("Language") != null)
                        m_InstApInfo.Language = rkSub.GetValue("Language").ToString();
                    else m_InstApInfo.Language = "";

                    if (rkSub.GetValue("LogFile") != null)
                        m_InstApInfo.LogFile = rkSub.GetValue("LogFile").ToString();
                    else m_InstApInfo.LogFile = "";

                    if (rkSub.GetValue("LogMode") != null)
                        m_InstApInfo.LogMode = rkSub.GetValue("LogMode").ToString();
                    else m_InstApInfo.LogMode = "";

                    if (rkSub.GetValue("ModifyPath") != null)
                        m_InstApInfo.ModifyPath = rkSub.GetValue("ModifyPath").ToString();
                    else m_InstApInfo.ModifyPath = "";

                    if (rkSub.GetValue("NoRepair") != null)
                        m_InstApInfo.NoRepair = rkSub.GetValue("NoRepair").ToString();
                    else m_InstApInfo.NoRepair = "";

                    if (rkSub.GetValue("ProductGuid") != null)
                        m_InstApInfo.ProductGuid = rkSub.GetValue("ProductGuid").ToString();
                    else m_InstApInfo.ProductGuid = "";

                    if (rkSub.GetValue("Publisher") != null)
                        m_InstApInfo.Publisher = rkSub.GetValue("Publisher").ToString();
                    else m_InstApInfo.Publisher = "";

                    if (rkSub.GetValue("RegOwner") != null)
                        m_InstApInfo.RegOwner = rkSub.GetValue("RegOwner").ToString();
                    else m_InstApInfo.RegOwner = "";

                    if (rkSub.GetValue("UninstallString") != null)
                        m_InstApInfo.UninstallString = rkSub.GetValue("UninstallString").ToString();
                    else m_InstApInfo.UninstallString = "";

                    if (rkSub.GetValue("URLInfoAbout") != null)
                        m_InstApInfo.URLInfoAbout = rkSub.GetValue("URLInfoAbout").ToString();
                    else m_InstApInfo.URLInfoAbout = "";

                    if (rkSub.GetValue("Version") != null)
                        m_InstApInfo.Version = rkSub.GetValue("Version").ToString();
                    else m_InstApInfo.Version = "";

                    if (rkSub.GetValue("VersionMajor") != null)
                        m_InstApInfo.VersionMajor = rkSub.GetValue("VersionMajor").ToString();
                    else m_InstApInfo.VersionMajor = "";

                    if (rkSub.GetValue("VersionMinor") != null)
                        m_InstApInfo.VersionMinor = rkSub.GetValue("VersionMinor").ToString();
                    else m_InstApInfo.VersionMinor = "";

                    // Relative to HKLM, e.g. SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
                    // followed by a backslash and the subkey name.
                    m_InstApInfo.RegPath = String.Format(@"{0}\{1}", strFilterPath, strSubKey);
                    // A DisplayName stored as an empty string is contained in any token, so such
                    // an entry passes this test too.
                    if (m_TokenStr.ToLower().Contains(m_InstApInfo.DisplayName.ToLower()))
                    {
                        try
                        {
                            // Add throws when a second program has the same DisplayName; the empty
                            // catch drops it, so the first subkey in enumeration order wins.
                            m_PCINFO.InstApList.Add(m_InstApInfo.DisplayName, m_InstApInfo);
                        }
                        catch
                        { }                    
                    }                        
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                finally
                {
                    // Runs on continue and on exception as well, so each opened subkey is closed.
                    if (rkSub != null) rkSub.Close();
                }
            }
        }

        /// <summary>
        /// 用戶連網的IP
        /// </summary>
        public static string GetAvailableIP()
        {
            string address = "www.vendor.example";
            try
            {
                // Building UdpClient with a host and port resolves the name and connects the
                // socket. A UDP connect sends no datagram and only fixes the route, so
                // LocalEndPoint holds the local address the OS would use to reach that host.
                using (var udpClient = new System.Net.Sockets.UdpClient(address, 1))
                    return ((IPEndPoint)udpClient.Client.LocalEndPoint).Address.ToString();
            }
            catch
            {
                // A DNS failure, a missing route or any other error yields "" instead of an
                // exception.
                return "";
            }
        }

        /// <summary>
        /// Same three steps as the end of GetInfo. The interface must be stored before the IP and
        /// mask are read from it.
        /// </summary>
        public static void UpdateNetCardInfo(ref PCINFO m_PCINFO)
        {
            m_PCINFO.NetInterface = GetActiveNetworkInterface();
            m_PCINFO.Net_IP = GetNetInfo(m_PCINFO.NetInterface, 1);
            m_PCINFO.Net_SubnetMask = GetNetInfo(m_PCINFO.NetInterface, 2);
        }

        /// <summary>
        /// Returns the first interface, in GetAllNetworkInterfaces order, that passes all three
        /// tests: its description lacks "vmware" and "virtualbox" in any case, its type is Wi-Fi or
        /// Ethernet, and it has a DNS-eligible IPv4 unicast address. Otherwise returns null.
        /// </summary>
        private static System.Net.NetworkInformation.NetworkInterface GetActiveNetworkInterface()
        {
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Lowercased first, so a description such as "VMware Virtual Ethernet Adapter"
                    // is excluded.
                    if (n.Description.ToLower().IndexOf("vmware") == -1 &&
                        n.Description.ToLower().IndexOf("virtualbox") == -1)
                    {
                        if (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ||
                            n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                        {
                            // This catch skips only the current adapter when reading its addresses
                            // throws; the outer catch covers the enumeration itself and leads to
                            // null.
                            try
                            {
                                foreach (var addrInfo in n.GetIPProperties().UnicastAddresses)
                                {
                                    // Both conditions must hold for the same address, so an
                                    // adapter with only IPv6 addresses, or only non-DNS-eligible
                                    // IPv4 ones, is passed over.
                                    if (addrInfo.IsDnsEligible)
                                    {
                                        if (addrInfo.Address.AddressFamily ==
                                            System.Net.Sockets.AddressFamily.InterNetwork)
                                        {
                                            return n;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }


            return null;
        }

       

        /// <summary>
        /// 系統是32Bit還是64Bit
        /// </summary>
        private static string GetOS_Bits()
        {
            string strOS_Bits = "";

            try
            {
                //查詢作業系統訊息
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
                // If several objects came back, the last one's OSArchitecture would be kept; on
                // any error the result stays "".
                foreach (ManagementObject o in searcher.Get())
                {
                    strOS_Bits = o.GetPropertyValue("OSArchitecture").ToString();
                }                
            }
            catch
            {

            }

            return strOS_Bits;
        }
       
        /// <summary>
        ///  32Bit / 64Bit
        /// </summary>
        private static string GetProcessorBits()
        {
            // "32" is also the result when the key for CPU 0 or its Identifier value is missing,
            // because the resulting exception is swallowed.
            string strReturn = "32";
            try
            {
                using (RegistryKey rkCpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    // The test is > 0, not >= 0. "Intel64 Family 6 ..." has "64" at index 5 and
                    // gives "64"; "x86 Family 6 ..." gives -1 and so "32"; an identifier that
                    // starts with "64" (index 0) also gives "32".
                    if (rkCpu.GetValue("Identifier").ToString().IndexOf("64") > 0)
                    {
                        strReturn = "64";
                    }
                    else strReturn = "32";
                }
            }
            catch
            {

            }

            return strReturn;
        }

        private static string GetOS_Name()
        {
            string strOS_Name = "";

            try
            {
                //查詢作業系統訊息
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
                foreach (ManagementObject o in searcher.Get())
                {
                    // Fields are joined as Caption, Version, CSDVersion, "build", BuildNumber. A
                    // null CSDVersion becomes "", which leaves two spaces between the version and
                    // "build".
                    strOS_Name = String.Format("{0} {1} {2} build {3}",
                        o.GetPropertyValue("Caption").ToString(),
                        o.GetPropertyValue("Version").ToString(),
                        o.GetPropertyValue("CSDVersion") == null ? "" : o.GetPropertyValue("CSDVersion").ToString(),
                        o.GetPropertyValue("BuildNumber").ToString());
                }
            }
            catch
            {

            }

            return strOS_Name;
        }

        /// <summary>
        /// 取得現在的網卡資訊
        /// </summary>
        /// <param name="m_NI">目前使用的網卡</param>
        /// <param name="m_GetType">1:IP 2:Subnet Mask</param>
        private static string GetNetInfo(System.Net.NetworkInformation.NetworkInterface m_NI, int m_GetType)
        {
            // m_GetType 1 returns the address and 2 the mask of the first IPv4 unicast address;
            // any other value scans every address and returns "". Unlike the adapter choice, this
            // loop does not check IsDnsEligible.
            if (m_NI == null)
                return "";

            try
            {
                foreach (var addrInfo in m_NI.GetIPProperties().UnicastAddresses)
                {
                    if (addrInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (m_GetType == 1)
                            return addrInfo.Address.ToString();
                        else if (m_GetType == 2)
                            return addrInfo.IPv4Mask.ToString();
                    }
                }
            }
            catch
            {

            }

            return "";
        }
        
        private static string GetPhysicalMemorySize()
        {
            string strSize = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_OperatingSystem");
                foreach (ManagementObject o in searcher.Get())
                {
                    // TotalVisibleMemorySize is given in kilobytes, so dividing by 1024 gives
                    // megabytes; the boxed value is unboxed as ulong before the division.
                    double dSize = (ulong)o.GetPropertyValue("TotalVisibleMemorySize") / 1024.0;
                    double dTemp = 0;
                    // Below 1024 MB the size is kept to one decimal: 524288 KB is 512 MB, giving
                    // "512 MB". Otherwise it is whole gigabytes: 8283504 KB is 8089.36 MB, which
                    // is 7.90 GB and rounds to "8 GB". A midpoint such as 1.5 GB becomes "2 GB".
                    // ToString follows the current culture's decimal separator.
                    if (dSize < 1024)
                    {
                        dSize = Math.Round(dSize, 1, MidpointRounding.AwayFromZero);
                        strSize = String.Format("{0} MB", dSize.ToString());
                    }                       
                    else
                    {
                        dTemp = Math.Round(dSize / 1024.0, 0, MidpointRounding.AwayFromZero);
                        strSize = String.Format("{0} GB", dTemp.ToString());
                    }                    
                }
            }
            catch
            {

            }
            

            // Stays "" when the WMI query or the cast fails.
            return strSize;
        }
    }
}
