using System;
using System.IO;

namespace RenviNor.OSGi.Logging.Logs
{
    /// <summary>
    /// Appends each line, with its time and level, to one file.
    /// </summary>
    class FileLog : Log
    {
        private readonly string _path;

        public FileLog(string path)
        {
            _path = path;
        }

        public override void WriteLine(string message, LogLevel level)
        {
            lock (this)
            {
                File.AppendAllText(_path, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
