/*
 * A static front for the runtime's log. One CompositeLog with a single FileLog is built once in
 * the static constructor, and each level-named method passes its message straight to it.
 */
using System;
using System.IO;
using RenviNor.OSGi.Logging;
using RenviNor.OSGi.Logging.Logs;

namespace RenviNor.OSGi.Utility
{
    /// <summary>
    /// Writes the runtime's log to RenviNor.OSGi.log under the application's base directory.
    /// </summary>
    public static class FileLogUtility
    {
        private static readonly CompositeLog Log = new CompositeLog();

        static FileLogUtility()
        {
            Log.AddLog(new FileLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviNor.OSGi.log")));
        }

        public static void Info(string message)
        {
            Log.WriteLine(message, LogLevel.Info);
        }

        public static void Warn(string message)
        {
            Log.WriteLine(message, LogLevel.Warn);
        }

        public static void Error(string message)
        {
            Log.WriteLine(message, LogLevel.Error);
        }

        /// <summary>
        /// The exception's ToString is written, which includes its type, message, stack trace and
        /// any inner exceptions.
        /// </summary>
        public static void Error(Exception exception)
        {
            Log.WriteLine(exception.ToString(), LogLevel.Error);
        }
    }
}
