/*
 * Reads which .NET Framework versions are installed from the registry under the NDP setup key,
 * reports the running CLR version, and maps exception text to a friendlier message about the
 * Framework. GetFrameworkNames returns the raw subkey names. GetFrameworkDetails parses each name
 * into a number and reads the Version, Sp and Install values from the matching key, splitting 4.x
 * and later into Client and Full entries. IsSystemError uses GetRuntimeMajorMinorVersion to name
 * the version the user is asked to install.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MySystem
{
    class MyFramework
    {
        public const string FrameworkRegPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        public static List<string> GetFrameworkNames()
        {
            string[] FrameworkNames = null;
            try
            {
                // If the key is missing, OpenSubKey returns null and the call on it throws, so the
                // whole method returns null.
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(FrameworkRegPath))
                    FrameworkNames = ndpKey.GetSubKeyNames();
            }
            catch
            {
                return null;
            }

            List<string> FrameworkList = new List<string>();
            for (int i = 0, j = FrameworkNames.Length; i < j; i++)
            {
                // Subkeys named cdf, in any letter case, are left out of the list.
                if (FrameworkNames[i].ToLower() != "cdf")
                    FrameworkList.Add(FrameworkNames[i]);
            }

            return FrameworkList;
        }

        public static List<FrameworkStruct> GetFrameworkDetails()
        {
            List<FrameworkStruct> FrameworkList = null;

            string[] FrameworkNames = null;
            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(FrameworkRegPath))
                    FrameworkNames = ndpKey.GetSubKeyNames();
            }
            catch
            {
                return null;
            }

            FrameworkList = new List<FrameworkStruct>();

            for (int i = 0, j = FrameworkNames.Length; i < j; i++)
            {
                if (FrameworkNames[i].ToLower() == "cdf")
                    continue;

                double VersionValue = -1;
                string VersionStrTmp = "";

                try
                {
                    // A name such as "v4.0.30319" becomes "4.0.30319" and then 4.0 from its first
                    // two parts, and "v4" becomes 4; a name that does not parse skips the entry.
                    VersionStrTmp = FrameworkNames[i].Trim().ToLower().TrimStart('v');
                    string[] VersionStrArray =
                        VersionStrTmp.Split('.');
                    if (VersionStrArray.Length >= 2)
                        VersionValue =
                            Convert.ToDouble(VersionStrArray[0] + "." + VersionStrArray[1], System.Globalization.CultureInfo.InvariantCulture);
                    else
                        VersionValue =
                            Convert.ToDouble(VersionStrArray[0], System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    continue;
                }

                // Any failure while reading these keys is swallowed and the loop moves on, keeping
                // a Client entry already added for the same version.
                try
                {
                    Microsoft.Win32.RegistryKey tempKey = null;
                    // From version 4 on, details live under separate Client and Full subkeys, so
                    // one version can yield two entries; earlier versions are read from the
                    // version key itself and marked FULL.
                    if (VersionValue >= 4)
                    {
                        tempKey =
                            Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + FrameworkNames[i] + @"\Client");
                        if (tempKey != null)
                        {
                            FrameworkStruct details = new FrameworkStruct();
                            details.Version = FrameworkNames[i].Trim();
                            details.VersionValue = VersionValue;
                            // Version falls back to the parsed name text, while Sp and Install
                            // default to 0; a value stored as anything other than a DWORD makes
                            // the int cast throw.
                            details.VersionStr = (string)tempKey.GetValue("Version", VersionStrTmp);
                            details.SP = (int)tempKey.GetValue("Sp", 0);
                            details.Installed = (int)tempKey.GetValue("Install", 0);
                            details.Type = FrameworkType.CLIENT;

                            FrameworkList.Add(details);
                            tempKey.Close();
                        }

                        tempKey =
                            Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + FrameworkNames[i] + @"\Full");
                        if (tempKey != null)
                        {
                            FrameworkStruct details = new FrameworkStruct();
                            details.Version = FrameworkNames[i].Trim();
                            details.VersionValue = VersionValue;
                            details.VersionStr = (string)tempKey.GetValue("Version", VersionStrTmp);
                            details.SP = (int)tempKey.GetValue("Sp", 0);
                            details.Installed = (int)tempKey.GetValue("Install", 0);
                            details.Type = FrameworkType.FULL;

                            FrameworkList.Add(details);
                            tempKey.Close();
                        }
                    }
                    else
                    {
                        tempKey =
                            Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + FrameworkNames[i]);
                        if (tempKey != null)
                        {
                            FrameworkStruct details = new FrameworkStruct();
                            details.Version = FrameworkNames[i].Trim();
                            details.VersionValue = VersionValue;
                            details.VersionStr = (string)tempKey.GetValue("Version", VersionStrTmp);
                            details.SP = (int)tempKey.GetValue("Sp", 0);
                            details.Installed = (int)tempKey.GetValue("Install", 0);
                            details.Type = FrameworkType.FULL;

                            FrameworkList.Add(details);
                            tempKey.Close();
                        }
                    }

                }
                catch { }
            }

            return FrameworkList;
        }

        /// <summary>
        /// Returns the version of the runtime the process is running on, in the form
        /// RuntimeEnvironment gives, such as "v4.0.30319".
        /// </summary>
        public static string GetRuntimeVersion()
        {
            return
                RuntimeEnvironment.GetSystemVersion();
        }

        public static string GetRuntimeMajorMinorVersion()
        {
            // Keeps the first two dot-separated parts, so "v4.0.30319" gives "v4.0"; a string
            // without a dot gets ".0" appended.
            string[] verTmp = RuntimeEnvironment.GetSystemVersion().Split('.');
            if(verTmp.Length >=2)
                return
                    verTmp[0] + "." + verTmp[1];

            return
                verTmp[0] + ".0";
        }

        /// <summary>
        /// Returns true and sets formattedMsg when the combined stack trace and message match a
        /// known Framework-related failure; otherwise it returns false with formattedMsg empty.
        /// </summary>
        public static bool IsSystemError(string exStackTrace, string exMessage, out string formattedMsg)
        {
            // Both sides of every Contains are lowercased, so the matching ignores case.
            string errorMsg = (exStackTrace + exMessage).ToLower();
            formattedMsg = "";
            bool result = true;

            // Text naming Global\.net clr networking or system.net/defaultProxy maps to a message
            // that asks for Framework 4.0 or later.
            if (errorMsg.Contains(@"Global\.net clr networking".ToLower()) ||
                errorMsg.Contains("system.net/defaultProxy".ToLower()))
            {
                formattedMsg = "Because of .NET Framework's limitation of restricted user, the process is failed. Please install .Net Framework 4.0 or higher.";
            }
            else if (
                errorMsg.Contains("Could not load file or assembly 'System".ToLower()) ||
                errorMsg.Contains("Could not load file or assembly 'Microsoft".ToLower()) ||
                errorMsg.Contains("System.Web".ToLower()))
            {
                // Reached when a System or Microsoft assembly fails to load or when System.Web is
                // mentioned; the message asks for the Full edition of the running version.
                string verStr = "%VERPARAM%";
                formattedMsg = "Microsoft .NET Framework " + verStr + " FULL version is required.";
                // The placeholder is replaced with the running major.minor version with its
                // leading v removed, for example "4.0".
                formattedMsg = formattedMsg.Replace(verStr, MyFramework.GetRuntimeMajorMinorVersion().ToLower().Trim('v'));
            }
            else if (errorMsg.Contains("Google".ToLower()) &&
                errorMsg.Contains("AtomFeedParser.Parse".ToLower()) &&
                errorMsg.Contains("parsing failed"))
            {
                // Reached only when the text holds all three feed-parser markers; it produces the
                // same Full-edition message.
                string verStr = "%VERPARAM%";
                formattedMsg = "Microsoft .NET Framework " + verStr + " FULL version is required.";
                formattedMsg = formattedMsg.Replace(verStr, MyFramework.GetRuntimeMajorMinorVersion().ToLower().Trim('v'));
            }
            else
            {
                result = false;
                formattedMsg = "";
            }

            return result;
        }
    }
}
