/*
 * Appends timestamped lines to a log file beside the running program, but only while the public
 * Flag_Log switch is on. The static constructor fixes the file path once. Write makes all writers
 * share one lock object and ignores any error from the file system.
 */
using System;
using System.IO;
using System.Reflection;

namespace MyDiagnosis
{
    class MyDebug
    {
        public static bool Flag_Log = false;
        public static string LogFile = "";
        private static object logLock;

        static MyDebug()
        {
            logLock = new object();

            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The file sits in the folder of the executing assembly but is named after the entry
            // assembly, giving "<exe name>Log.txt".
            LogFile = string.Format(
                "{0}\\{1}Log.txt",
                dir, GetExeName()
                );
        }

        private static string GetExeName()
        {
            return Path.GetFileNameWithoutExtension(
                Assembly.GetEntryAssembly().Location 
                );
        }

        public static void Write(string message)
        {
            if (!Flag_Log)
                return;

            lock (logLock)
            {
                string dtTimeStr = string.Format("{0:yyyy/MM/dd HH:mm:ss}", DateTime.Now);
                string offset_Str = ">> ";
                // The indent equals the 19-character timestamp plus the 3-character marker, so
                // continuation lines of a multi-line message line up under its first text
                // character.
                string offset = new string(' ', dtTimeStr.Length + offset_Str.Length);
                // refomat printString
                message = dtTimeStr + offset_Str + message.TrimEnd(Environment.NewLine.ToCharArray())
                    .Replace(Environment.NewLine, Environment.NewLine + offset) + Environment.NewLine;
                try
                {
                    if (!File.Exists(LogFile))
                    {
                        File.WriteAllText(LogFile, message);
                    }
                    else if (File.Exists(LogFile))
                    {
                        File.AppendAllText(LogFile, message);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
