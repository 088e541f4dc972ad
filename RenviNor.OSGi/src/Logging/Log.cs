/*
 * Log levels from least to most severe, and the base class that every log writer overrides.
 */
namespace RenviNor.OSGi.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public abstract class Log
    {
        public abstract void WriteLine(string message, LogLevel level);
    }
}
