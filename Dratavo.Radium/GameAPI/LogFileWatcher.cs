/*
 * Follows the log files of one name in a folder (and, with AllDirectories, its subfolders) as a
 * game writes them. The lines already in a file are handed over first, then each batch of complete
 * lines added since, with the file's path. A file that gets shorter was written anew and is read
 * again from its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dratavo.Logging;

namespace Dratavo.Radium.GameAPI
{
    public class LogFileWatcher
    {
        private static readonly LogCategory Log = new LogCategory("LogFileWatcher");

        private readonly Action<string, List<string>> _onLines;
        /// <summary>Per file, the byte offset after the last complete line handed over.</summary>
        private readonly Dictionary<string, long> _positions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly FileSystemWatcher _watcher;

        public LogFileWatcher(string folder, string fileName, Action<string, List<string>> onLines, SearchOption searchOption)
        {
            _onLines = onLines;
            _watcher = new FileSystemWatcher(folder, fileName) { IncludeSubdirectories = searchOption == SearchOption.AllDirectories };
            _watcher.Created += OnFileEvent;
            _watcher.Changed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
            foreach (var file in Directory.GetFiles(folder, fileName, searchOption))
                ReadNewLines(file);
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            ReadNewLines(e.FullPath);
        }

        private void ReadNewLines(string path)
        {
            try
            {
                lock (_positions)
                {
                    long position;
                    _positions.TryGetValue(path, out position);
                    byte[] bytes;
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (stream.Length < position)
                            position = 0;
                        stream.Position = position;
                        bytes = new byte[stream.Length - position];
                        int read = 0, count;
                        while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0)
                            read += count;
                    }

                    // A line still being written waits for its end.
                    int end = Array.LastIndexOf(bytes, (byte)'\n');
                    if (end < 0)
                        return;
                    _positions[path] = position + end + 1;
                    var lines = Encoding.UTF8.GetString(bytes, 0, end).TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                    _onLines(path, lines);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Reading {path} failed");
            }
        }
    }
}
