using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Components
{
    /// <summary>
    /// Keeps each list call's reply in a file of its own in one folder. Files older than the days
    /// to keep are deleted, and the oldest ones while the folder holds more than the maximum size.
    /// </summary>
    public class ListCallsLogger : IListCallsLogger
    {
        private readonly string _folder;
        private readonly long _maxFolderSize;
        private readonly int _maxDaysSaved;

        public ListCallsLogger(string folder, long maxFolderSize, int maxDaysSaved)
        {
            _folder = folder;
            _maxFolderSize = maxFolderSize;
            _maxDaysSaved = maxDaysSaved;
        }

        public Task Write(string message, string fileName)
        {
            return Task.Run(() =>
            {
                lock (this)
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(Path.Combine(_folder, fileName), message);
                    var files = new DirectoryInfo(_folder).GetFiles().OrderBy(f => f.LastWriteTime).ToList();
                    var size = files.Sum(f => f.Length);
                    foreach (var file in files.Take(files.Count - 1))
                    {
                        if (size <= _maxFolderSize && file.LastWriteTime >= DateTime.Now.AddDays(-_maxDaysSaved))
                            break;
                        size -= file.Length;
                        file.Delete();
                    }
                }
            });
        }
    }
}
