using System;
using System.Collections.Generic;
using System.IO;

namespace LibAfx
{
    /// <summary>
    /// INI files as the Windows profile calls treat them, in managed code: sections and keys match
    /// without regard to case, lines starting with ';' are comments, and a write keeps the file's
    /// encoding (a UTF-16 file stays UTF-16).
    /// </summary>
    public class Afx
    {
        /// <summary>
        /// Returns defaultValue when the file, the section or the key is missing.
        /// </summary>
        public static string AfxReadIni(string section, string key, string defaultValue, string file)
        {
            try
            {
                if (String.IsNullOrEmpty(file) || !File.Exists(file))
                    return defaultValue;

                List<string> lines = new List<string>(File.ReadAllLines(file));
                int end;
                int index = FindKey(lines, FindSection(lines, section, out end), end, key);
                if (index < 0)
                    return defaultValue;

                return lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Sets key to value, adding the key, the section and the file where they are missing.
        /// </summary>
        public static bool AfxWriteIni(string section, string key, string value, string file)
        {
            try
            {
                bool exists = File.Exists(file);
                List<string> lines = exists ? new List<string>(File.ReadAllLines(file)) : new List<string>();
                string line = String.Format("{0}={1}", key, value);
                int end;
                int start = FindSection(lines, section, out end);
                int index = FindKey(lines, start, end, key);
                if (index >= 0)
                {
                    lines[index] = line;
                }
                else if (start >= 0)
                {
                    while (end - 1 > start && lines[end - 1].Trim().Length == 0)
                        end--;
                    lines.Insert(end, line);
                }
                else
                {
                    lines.Add(String.Format("[{0}]", section));
                    lines.Add(line);
                }

                File.WriteAllLines(file, lines, SAC.CPublic.GetFileEncoding(file));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the index of the section's header line, or -1; end is the index after the
        /// section's last line.
        /// </summary>
        private static int FindSection(List<string> lines, string section, out int end)
        {
            int start = -1;
            end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (!line.StartsWith("[") || !line.EndsWith("]"))
                    continue;
                if (start >= 0)
                {
                    end = i;
                    break;
                }
                if (String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                    start = i;
            }
            return start;
        }

        private static int FindKey(List<string> lines, int start, int end, string key)
        {
            if (start < 0)
                return -1;
            for (int i = start + 1; i < end; i++)
            {
                int pos = lines[i].IndexOf('=');
                if (pos > 0 && !lines[i].TrimStart().StartsWith(";") &&
                    String.Equals(lines[i].Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
