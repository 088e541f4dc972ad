/*
 * Forwards every line to each added log in the order the logs were added, and drops null logs when
 * they are added.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RenviNor.OSGi.Logging.Logs
{
    class CompositeLog:Log
    {
        private List<Log> logs = new List<Log>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLog(Log log)
        {
            if (log != null)
            {
                logs.Add(log);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WriteLine(string message, LogLevel level)
        {
            // An exception from one log stops the logs after it from receiving the message.
            logs.ForEach(log => log.WriteLine(message, level));
        }
    }
}
