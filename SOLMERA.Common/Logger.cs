using System;
using System.IO;
using System.Text;

namespace SOLMERA.Common
{
    /// <summary>
    /// Appends one time-stamped line per entry to the log file (UTF-8) and writes it to the console.
    /// A lock keeps lines whole when the Ctrl+C handler logs from another thread.
    /// </summary>
    public class Logger
    {
        private readonly string _logFile;
        private readonly object _lock = new object();

        public Logger(string logFile)
        {
            _logFile = logFile;
        }

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Warning(string message) => Write("WARNING", message);

        public void Warning(string message, Exception ex) => Write("WARNING", $"{message} - {ex.Message}");

        public void Error(string message) => Write("ERROR", message);

        public void Error(string message, Exception ex) => Write("ERROR", $"{message} - {ex.Message}");

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
            lock (_lock)
            {
                Console.WriteLine(line);
                File.AppendAllText(_logFile, line + Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
