/*
 * Appends timestamped lines to debug.log or exception.log in the folder of the executing assembly.
 * One lock guards writes to both files, so lines from concurrent callers never interleave.
 */
using System;
using System.IO;
using System.Reflection;

namespace POPconService
{
    public static class POPconLogWriter
    {
        private static readonly object locker = new object();

        public static void debuglog(string message)
        {
            writelog("\\debug.log", message);
        }

        public static void exceptionlog(string message)
        {
            writelog("\\exception.log", message);
        }

        private static void writelog(string logname, string message)
        {
            // The log name carries its own leading backslash because it is appended straight to
            // the directory path.
            string filename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + logname;

            lock (locker)
            {
                File.AppendAllText(filename, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
