using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Common.Utilities
{
    /// <summary>
    /// SHA256 digests (lower-case hex) of the files under one folder. Each is kept in secure
    /// storage under the file's path together with the file's size and write time, so a file that
    /// has not changed since is not read again unless forced. New digests are stored on Save.
    /// </summary>
    public class HashCache
    {
        private const string StorageContext = "MCP.Common.Utilities.HashCache";
        private const int BufferSize = 1024 * 1024;

        private readonly ISecureStoragePlugin _storage;
        private readonly string _folder;
        private readonly Dictionary<string, string> _unsaved = new Dictionary<string, string>();

        public HashCache(ISecureStoragePlugin storage, string folder)
        {
            _storage = storage;
            _folder = folder;
        }

        /// <summary>The file's digest; progress gets (bytes hashed, file size, action) as it reads.</summary>
        public string UpdateFileHash(string path, bool forced, Action<long, long, string> progress = null)
        {
            var info = new FileInfo(path);
            var stamp = $"{info.Length}|{info.LastWriteTimeUtc.Ticks}|";
            string entry;
            lock (_unsaved)
            {
                if (!_unsaved.TryGetValue(path, out entry))
                    entry = _storage.Get(StorageContext, path);
            }
            if (!forced && entry != null && entry.StartsWith(stamp, StringComparison.Ordinal))
                return entry.Substring(stamp.Length);

            var hash = computeHash(info, progress);
            lock (_unsaved)
                _unsaved[path] = stamp + hash;
            return hash;
        }

        public Task<string> UpdateFileHashAsync(string path, bool forced, Action<long, long, string> progress)
        {
            return Task.Run(() => UpdateFileHash(path, forced, progress));
        }

        public void Save()
        {
            lock (_unsaved)
            {
                foreach (var entry in _unsaved)
                    _storage.Put(StorageContext, entry.Key, entry.Value);
                _unsaved.Clear();
            }
        }

        private static string computeHash(FileInfo info, Action<long, long, string> progress)
        {
            using (var sha = SHA256.Create())
            using (var stream = info.OpenRead())
            {
                var buffer = new byte[BufferSize];
                long read = 0;
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, count, null, 0);
                    read += count;
                    progress?.Invoke(read, info.Length, "Verifying");
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public override string ToString() => $"HashCache('{_folder}')";
    }
}
