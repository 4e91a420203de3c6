/*
 * Appends timestamped, level-tagged lines to a per-module log file in a Logs folder relative to
 * the current directory. Each public method only picks the level tag; Write opens, appends to and
 * closes the file on every call.
 */
using System;
using System.IO;

namespace SecsGem.Core.Log
{
    /// <summary>
    /// Writes timed lines into Logs/{moduleName}.log
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Static, so writes from all Logger instances are serialised, including two loggers with
        /// the same module name.
        /// </summary>
        private static readonly object _fileLock = new object();

        private readonly string _path;

        public Logger(string moduleName)
        {
            Directory.CreateDirectory("Logs");
            _path = Path.Combine("Logs", moduleName + ".log");
        }

        public void Info(string msg) => Write("INFO", msg);

        public void Warn(string msg) => Write("WARN", msg);

        /// <summary>
        /// The exception's ToString, stack trace included, is appended after the message.
        /// </summary>
        public void Error(string msg, Exception ex) => Write("ERROR", ex == null ? msg : msg + " " + ex);

        public void Debug(string msg) => Write("DEBUG", msg);

        public void WriteBuffer(string msg) => Write("BUFFER", msg);

        public void WriteEquipmentInfo(string msg) => Write("EQUIPMENT", msg);

        public void WritHostInfo(string msg) => Write("HOST", msg);

        private void Write(string level, string msg)
        {
            lock (_fileLock)
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}");
            }
        }
    }
}
