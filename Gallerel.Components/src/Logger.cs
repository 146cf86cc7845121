/*
 * Appends timestamped text to one log file under a lock, skipping entries by severity and after
 * Close. Each write first rolls the file if it is already over the size limit, then opens, appends
 * and closes it, so no handle stays open between writes. Any failure, rolling included, is
 * swallowed and reported through ErrorOccurred.
 */
using System;
using System.IO;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;

namespace Gallerel.Components
{
    /// <summary>
    /// The program's log file. Entries less severe than LoggingSeverity are skipped. A file past
    /// its maximum size is kept under a time-stamped name and a new one begun; kept files older
    /// than the days to keep are deleted. A failed write raises ErrorOccurred.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly object _sync = new object();
        private readonly string _filePath;
        private readonly long _maxFileSize;
        private readonly int _maxDaysSaved;
        /// <summary>
        /// Close sets this and nothing clears it, so every later write is dropped.
        /// </summary>
        private bool _closed;

        public Logger(Severity loggingSeverity, string filePath, long maxFileSize, int maxDaysSaved)
        {
            LoggingSeverity = loggingSeverity;
            _filePath = filePath;
            _maxFileSize = maxFileSize;
            _maxDaysSaved = maxDaysSaved;
        }

        public event Action ErrorOccurred;

        public Severity LoggingSeverity { get; set; }

        public void LogException(Exception ex, string message = "")
        {
            // The message line is followed by the built exception text, all as one Error entry.
            WriteLine(Severity.Error, message + Environment.NewLine + LoggingHelper.BuildExceptionString(ex, true, true));
        }

        public void Write(Severity severity, string message)
        {
            Log(severity, Stamp(severity) + message);
        }

        public void WriteLine(Severity severity, string message)
        {
            Log(severity, Stamp(severity) + message + Environment.NewLine);
        }

        /// <summary>
        /// Writes with no stamp, for continuing an entry begun with Write.
        /// </summary>
        public void Append(Severity severity, string message)
        {
            Log(severity, message);
        }

        public void Close()
        {
            lock (_sync)
            {
                _closed = true;
            }
        }

        private static string Stamp(Severity severity)
        {
            // Local time to the millisecond, then the severity name, each followed by a tab.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + severity + "\t";
        }

        private void Log(Severity severity, string text)
        {
            // Read without the lock. An entry whose Severity value is greater than LoggingSeverity
            // is dropped.
            if (severity > LoggingSeverity)
                return;

            try
            {
                lock (_sync)
                {
                    if (_closed)
                        return;
                    // The folder is created on every write, so a deleted log folder does not stop
                    // logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                    var file = new FileInfo(_filePath);
                    // The size check comes before the write, so a file can pass the limit by one
                    // entry before it is rolled.
                    if (file.Exists && file.Length > _maxFileSize)
                        Roll();
                    // The sharing flags let other processes read or delete the log while it is
                    // being appended.
                    using (var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(text);
                    }
                }
            }
            catch (Exception)
            {
                // The logger cannot log its own failure, so it only raises the event.
                ErrorOccurred?.Invoke();
            }
        }

        private void Roll()
        {
            var folder = Path.GetDirectoryName(_filePath);
            var name = Path.GetFileNameWithoutExtension(_filePath);
            // The file is renamed with the local time to the second, e.g. log.txt becomes
            // log_yyyyMMdd_HHmmss.txt.
            File.Move(_filePath, Path.Combine(folder, name + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + Path.GetExtension(_filePath)));
            // Only kept copies matching name_*ext are checked, and each is judged by its last
            // write time.
            foreach (var old in new DirectoryInfo(folder).GetFiles(name + "_*" + Path.GetExtension(_filePath))
                         .Where(f => f.LastWriteTime < DateTime.Now.AddDays(-_maxDaysSaved)))
            {
                old.Delete();
            }
        }
    }
}
