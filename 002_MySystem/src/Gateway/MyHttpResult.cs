/*
 * Builds status strings of the form "code: message", joins message fragments with line breaks, and
 * writes a message to a file as UTF-16 text. Empty codes and messages fall back to placeholder
 * text, and any failure while writing becomes a false return.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Gateway
{
    class MyHttpResult
    {
        public static string GetOKMessage()
        {
            return ComposeMessage("200", "OK.");
        }

        public static string ComposeMessage(string code, string message)
        {
            // An empty code becomes "1999" and an empty message becomes "Unknown error.", so
            // ComposeMessage(null, "") gives "1999: Unknown error.".
            return string.Format("{0}: {1}",
                !String.IsNullOrEmpty(code) ? code : "1999",
                !String.IsNullOrEmpty(message) ? message : "Unknown error.");
        }

        public static string ComposeMessage(string code, string message1, string message2)
        {
            // With message2 empty, the chosen format has no parentheses and ignores the unused
            // third argument, so ("E1", "Failed", null) gives "E1: Failed".
            return string.Format(!String.IsNullOrEmpty(message2) ? "{0}: {1} ({2})" : "{0}: {1}",
                !String.IsNullOrEmpty(code) ? code : "1999",
                !String.IsNullOrEmpty(message1) ? message1 : "Unknown error.",
                message2);
        }

        public static string AppendMessage(string message1, string message2)
        {
            // Both parts are trimmed and joined by a newline; TrimEnd then strips trailing CR and
            // LF characters, so an empty message2 leaves only the trimmed message1.
            return ((!String.IsNullOrEmpty(message1) ? message1.Trim() : "") + Environment.NewLine +
                (!String.IsNullOrEmpty(message2) ? message2.Trim() : "")).TrimEnd(Environment.NewLine.ToCharArray());
        }

        public static string AppendMessage(string message, List<string> info)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(!String.IsNullOrEmpty(message) ? message.Trim() : "");
            if (info != null && info.Count > 0)
            {
                foreach (string iter in info)
                {
                    // Null or empty entries are skipped; kept entries are appended without
                    // trimming.
                    if(!String.IsNullOrEmpty(iter))
                        sb.Append(Environment.NewLine + iter);
                }
            }

            return sb.ToString().TrimEnd(Environment.NewLine.ToCharArray());
        }

        public static bool WriteResult(string resultFile, string message)
        {
            try
            {
                string dir = Path.GetDirectoryName(resultFile);
                // A bare file name has an empty directory part, so no folder is created for it.
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(resultFile, message, Encoding.Unicode);

                return true;
            }
            catch { return false; }
        }
    }
}
