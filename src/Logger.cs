/*
 * Appends one line per call to RalreVik.log in the folder given at construction: a millisecond
 * timestamp, the level name and the text. When an exception is passed, its text follows on its own
 * line before the closing newline. A lock held per instance keeps concurrent calls from
 * interleaving their writes.
 */
namespace RalreVik
{
    using System;
    using System.IO;

    public class Logger
    {
        public enum LogLevel
        {
            Info,
            Warning,
            Error,
        }

        private readonly string logFile;

        private readonly object sync = new object();

        public Logger(string folder)
        {
            logFile = Path.Combine(folder, "RalreVik.log");
        }

        public void AddToLog(LogLevel level, string text)
        {
            AddToLog(level, text, null);
        }

        public void AddToLog(LogLevel level, string text, Exception exception)
        {
            lock (sync)
            {
                File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}{4}", DateTime.Now, level, text, exception == null ? "" : Environment.NewLine + exception, Environment.NewLine));
            }
        }
    }
}
