// Stand-in for the agent framework's log (Torritix.Client.Framework.Common.ILog), which is not here:
// the members this library calls, and a log that writes them to the console.
using System;

namespace Torritix.Client.Framework.Common
{
    public interface ILog
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    /// <summary>
    /// Writes each message to standard error, so that a program's own output stays apart.
    /// </summary>
    public class ConsoleLog : ILog
    {
        public void Trace(string message) => Write("TRACE", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }
}
