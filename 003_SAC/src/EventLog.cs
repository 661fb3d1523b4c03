using System;
using System.IO;

namespace SAC
{
    /// <summary>
    /// The program's event log: a line a event in today's event file.
    /// </summary>
    class EventLog
    {
        private static readonly object logLock = new object();

        public static void Write(string text)
        {
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(Settings.m_SacTodayEventFile, String.Format("{0:yyyy/MM/dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
                }
                catch
                {
                }
            }
        }
    }
}
