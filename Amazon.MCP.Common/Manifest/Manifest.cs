using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MCP.Common.Contracts.Manifest
{
    /// <summary>The files that make up one version of a game, with where to get them.</summary>
    public class Manifest
    {
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

        /// <summary>
        /// Deletes the listed files under installDir, then the folders they leave empty. Files the
        /// manifest does not list stay.
        /// </summary>
        public void DeleteFiles(string installDir)
        {
            var folders = new HashSet<string>();
            foreach (var file in Files)
            {
                var path = Path.Combine(installDir, file.extractInstallationFilePath());
                if (File.Exists(path))
                    File.Delete(path);
                for (var folder = Path.GetDirectoryName(path); folder != null && folder.Length > installDir.Length; folder = Path.GetDirectoryName(folder))
                    folders.Add(folder);
            }
            // Deepest first, so a parent is tried only after its children.
            foreach (var folder in folders.OrderByDescending(f => f.Length))
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
        }
    }

    public class ManifestFile
    {
        /// <summary>The file's path inside the install folder.</summary>
        public string Path { get; set; }

        public string extractInstallationFilePath()
        {
            return Path.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        public override string ToString() => Path;
    }
}
