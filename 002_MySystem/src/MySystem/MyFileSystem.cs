/*
 * Collects file-system helpers for picking a free file name, listing files, saving text to
 * uniquely named files, checking access rights against a directory or file ACL, and creating
 * folders with retries. Most methods report failure through a null, empty or false result rather
 * than an exception. The access checks differ: they catch only UnauthorizedAccessException. The
 * write checks fall back from a missing file to its folder, and from a missing folder to its
 * nearest existing ancestor, before reading rules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace MySystem
{
    public static class MyFileSystem
    {
        /// <summary>
        /// Tries "name - (1).ext", then "name - (2).ext" and so on, inserting before the last dot,
        /// or appending at the end when no dot lies after position 0.
        /// </summary>
        public static string GetSubstituteName(string file)
        {
            string substitute = file.Trim();
            uint index = 0;
            while (File.Exists(substitute))
            {
                substitute = file.Trim();
                string indexStr = " - (" + (++index).ToString() + ")";
                int pos = substitute.LastIndexOf(".");
                if (pos > 0)
                    substitute = substitute.Insert(pos, indexStr);
                else
                    substitute += indexStr;

                // After the 99th candidate the loop stops whether or not that name is free, so
                // "name - (99).ext" is never returned.
                if (index == 99)
                    break;
            }
            // The fallback inserts the current time as -yyyyMMddHHmmssfff in the same place; this
            // name is not checked against existing files.
            if (index == 99)
            {
                DateTime currentTime = DateTime.Now;
                string dtStr = "-" + currentTime.ToString("yyyyMMddHHmmssfff");
                substitute = file.Trim();

                int pos = substitute.LastIndexOf(".");
                if (pos > 0)
                    substitute = substitute.Insert(pos, dtStr);
                else
                    substitute += dtStr;
            }

            return substitute;
        }

        /// <summary>
        /// Returns a one-item list for a file path and null for a path that is neither a file nor a
        /// folder. For a folder it returns its own files first, followed depth-first by the files
        /// of each subfolder.
        /// </summary>
        public static List<string> GetAllFiles(string dir)
        {
            if (!File.Exists(dir) && !Directory.Exists(dir))
                return null;

            List<string> list = new List<string>();

            try
            {
                if ((File.GetAttributes(dir) & FileAttributes.Directory) ==
                    FileAttributes.Directory)
                {
                    DirectoryInfo directory = new DirectoryInfo(dir);
                    foreach (FileInfo file_enum in directory.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                    {
                        // Each file goes through the recursion on its own path, which lands in the
                        // else branch below and yields a single-item list.
                        List<string> current_list = GetAllFiles(file_enum.Directory+"/"+file_enum.Name);
                        if (current_list != null)
                        {
                            for (int i = 0, j = current_list.Count; i < j; i++)
                                list.Add(current_list[i]);
                        }
                    }
                    // Each subfolder is listed on its own, so one that cannot be read is left out
                    // instead of losing the whole listing.
                    foreach (DirectoryInfo dir_enum in directory.GetDirectories())
                    {
                        List<string> current_list = GetAllFiles(dir_enum.FullName);
                        if (current_list != null)
                            list.AddRange(current_list);
                    }
                }
                else
                {
                    list.Add(dir);
                }
                return list;
            }
            catch
            {
                // Any failure at this level, such as an unreadable top folder, discards everything
                // gathered and returns null.
                list.Clear();
                return null;
            }
        }

        /// <summary>
        /// Lists only the top level of dir, skips files with the System attribute and sorts the
        /// rest with the default string comparer. It returns an empty list, never null, when the
        /// folder is missing or reading fails.
        /// </summary>
        public static List<string> GetNonSystemFiles(string dir)
        {
            List<string> list = new List<string>();

            if (!Directory.Exists(dir))
                return list;

            try
            {
                string[] fileList = Directory.GetFiles(dir);
                for (int i = 0, j = fileList.Length; i < j; i++)
                {
                    if ((File.GetAttributes(fileList[i]) & FileAttributes.System) != FileAttributes.System)
                        list.Add(fileList[i]);
                }
                list.Sort();
                return list;
            }
            catch
            {
                list.Clear();
                return list;
            }
        }

        /// <summary>
        /// Builds LocalApplicationData\~&lt;assembly
        /// name&gt;&lt;year&gt;&lt;month&gt;&lt;day&gt;&lt;hour&gt;&lt;minute&gt;&lt;second&gt;&lt;millisecond&gt;.txt;
        /// the millisecond field is padded to four digits, so 7 ms becomes 0007.
        /// </summary>
        private static string GetTempFilePathName() // get a local temp file (pseudo-guaranteeing uniqueness without actually securing the file)
        {
            DateTime now = DateTime.Now;
            string processName = System.IO.Path.GetFileNameWithoutExtension(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            return string.Format("{0}\\~{1}{2:0000}{3:00}{4:00}{5:00}{6:00}{7:00}{8:0000}.txt", new object[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), processName, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond });
        }

        private static string GetTempFilePathName(string path) // get a local temp file (pseudo-guaranteeing uniqueness without actually securing the file)
        {
            DateTime now = DateTime.Now;
            string processName = System.IO.Path.GetFileNameWithoutExtension(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            return string.Format("{0}\\~{1}{2:0000}{3:00}{4:00}{5:00}{6:00}{7:00}{8:0000}.txt", new object[] { path, processName, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond });
        }

        public static string SaveResultAsFile(ref string information)
        {
            try
            {
                string current_path = GetTempFilePathName();
                // The name changes only when the clock does, so this loop spins until the next
                // millisecond while the current name is taken.
                while (File.Exists(current_path))
                {
                    current_path = GetTempFilePathName();
                }

                // FileMode.Create overwrites any existing file, Encoding.Unicode writes UTF-16
                // with a byte-order mark, and WriteLine adds a trailing newline after the text.
                using (StreamWriter sw = new StreamWriter(File.Open(current_path, FileMode.Create), Encoding.Unicode))
                {
                    sw.WriteLine(information);
                }

                // Success returns the full path; any failure returns an empty string instead.
                return current_path;
            }
            catch { return ""; }
        }

        public static string SaveResultAsFile(ref string information, string path)
        {
            // An empty path defaults to the roaming ApplicationData folder, unlike the first
            // overload, which always uses LocalApplicationData.
            if (String.IsNullOrEmpty(path))
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            try
            {
                string current_path = GetTempFilePathName(path);
                while (File.Exists(current_path))
                {
                    current_path = GetTempFilePathName(path);
                }

                using (StreamWriter sw = new StreamWriter(File.Open(current_path, FileMode.Create), Encoding.Unicode))
                {
                    sw.WriteLine(information);
                }

                return current_path;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Grants access only when some allow rule for an account or group the current user belongs
        /// to shares at least one bit with accessRights, and no such rule denies it.
        /// </summary>
        private static bool UserHasDirectoryAccessRights(string path, FileSystemRights accessRights)
        {
            bool isInRoleWithAccess = false;
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                // Both explicit and inherited rules are read, with identities translated to
                // NTAccount so they can be matched by name against the user's roles.
                AuthorizationRuleCollection acl = di.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in acl)
                {
                    FileSystemAccessRule fsAccessRule = rule as FileSystemAccessRule;
                    if (fsAccessRule == null) continue;

                    if ((fsAccessRule.FileSystemRights & accessRights) > 0)
                    {
                        NTAccount ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null) continue;

                        if (principal.IsInRole(ntAccount.Value))
                        {
                            // A matching deny wins at once, wherever it appears in the list; allow
                            // rules only set the flag and the loop keeps scanning.
                            if (fsAccessRule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Only UnauthorizedAccessException is turned into false; other exceptions reach
                // the caller.
                return false;
            }
            return isInRoleWithAccess;
        }

        public static bool IsDirReadable(string path)
        {
            if (!Directory.Exists(path))
                return false;

            return UserHasDirectoryAccessRights(path, FileSystemRights.Read);
        }

        public static bool IsDirWriteable(string path)
        {
            if (!Directory.Exists(path))
            {
                try
                {
                    // Walks up to the nearest existing ancestor and checks write rights there. If
                    // it runs out of parents, the null from GetParent causes an exception that is
                    // caught and returned as false.
                    do
                        path = Directory.GetParent(path).FullName;
                    while (!Directory.Exists(path));
                    return UserHasDirectoryAccessRights(path, FileSystemRights.Write);
                }
                catch
                {
                    return false;
                }
            }
            else
                return UserHasDirectoryAccessRights(path, FileSystemRights.Write);
        }

        /// <summary>
        /// Applies the same allow and deny rule as UserHasDirectoryAccessRights, but to the file's
        /// own ACL.
        /// </summary>
        private static bool UserHasFileAccessRights(string file, FileSystemRights accessRights)
        {
            bool isInRoleWithAccess = false;
            try
            {
                FileInfo di = new FileInfo(file);
                AuthorizationRuleCollection acl = di.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount));

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule rule in acl)
                {
                    FileSystemAccessRule fsAccessRule = rule as FileSystemAccessRule;
                    if (fsAccessRule == null) continue;

                    if ((fsAccessRule.FileSystemRights & accessRights) > 0)
                    {
                        NTAccount ntAccount = rule.IdentityReference as NTAccount;
                        if (ntAccount == null) continue;

                        if (principal.IsInRole(ntAccount.Value))
                        {
                            if (fsAccessRule.AccessControlType == AccessControlType.Deny)
                                return false;
                            isInRoleWithAccess = true;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return isInRoleWithAccess;
        }

        public static bool IsFileReadable(string file)
        {
            if (!File.Exists(file))
                return false;

            return UserHasFileAccessRights(file, FileSystemRights.Read);
        }

        public static bool IsFileWriteable(string file)
        {
            if (!File.Exists(file))
            {
                try
                {
                    // A missing file is judged by whether its folder, or that folder's nearest
                    // existing ancestor, accepts writes.
                    return IsDirWriteable(Path.GetDirectoryName(file));
                }
                catch
                {
                    return false;
                }
            }
            else
                return UserHasFileAccessRights(file, FileSystemRights.Write);
        }


        public static bool CreateDirIfNotExist(string path)
        {
            bool result = false;

            if (!Directory.Exists(path))
            {
                // Makes up to three attempts, sleeping 200 ms after each failed one; an existing
                // folder counts as success without any attempt.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        if (Directory.CreateDirectory(path) != null)
                        {
                            i = 3;
                            result = true;

                            break;
                        }
                    }
                    catch { Thread.Sleep(200); }
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        public static string GetCurrentDirectoryName()
        {
            // Uses the executing assembly, the one holding this code, whereas GetExeName uses the
            // entry assembly; the two differ when this code runs from a library.
            return Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
        }

        public static string GetExeName()
        {
            return Path.GetFileNameWithoutExtension(
                Assembly.GetEntryAssembly().Location);
        }

        public static bool IsValidPath(string path)
        {
            try
            {
                // Only checks that GetFullPath can normalise the string; the path need not exist.
                Path.GetFullPath(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
