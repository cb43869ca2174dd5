/*
 * Appends timestamped entries, optionally followed by an exception's full text, to log.txt beside
 * the program. A lock orders the writers, and any failure is swallowed so that logging never
 * breaks the caller.
 */
using System;
using System.IO;
using Alnotor.Infrastructure.Configuration;

namespace Alnotor
{
    /// <summary>
    /// Appends timestamped lines to log.txt in the program's folder; never throws.
    /// </summary>
    public static class Log
    {
        private static readonly object sync = new object();

        public static void Write(string text)
        {
            Write(text, null);
        }

        public static void Write(string text, Exception ex)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text;
                if (ex != null)
                {
                    // The exception's ToString adds its type, message and stack trace on the
                    // following lines.
                    line += System.Environment.NewLine + ex;
                }
                // The lock orders writers only within this process.
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(FolderInfo.ProgramFolder, "log.txt"), line + System.Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
