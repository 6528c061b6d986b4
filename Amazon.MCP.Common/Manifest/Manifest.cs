using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MCP.Common.Contracts.Manifest
{
    /// <summary>The files that make up one version of a game, with where to get them.</summary>
    public class Manifest
    {
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

        /// <summary>The download size of the given files, or of all of them.</summary>
        public long ComputeTotalSizeInBytes(IEnumerable<ManifestFile> files = null)
        {
            return (files ?? Files).Sum(f => f.Content.Length);
        }

        /// <summary>Makes every folder the files go into, under folder.</summary>
        public void CreateDirectories(string folder)
        {
            foreach (var file in Files)
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.extractInstallationFilePath())));
        }

        /// <summary>True when the manifest lists the install-folder-relative path, in any case and with either separator.</summary>
        public bool ContainsFile(string relativePath)
        {
            var wanted = ManifestFile.Normalize(relativePath);
            return Files.Any(f => string.Equals(f.extractInstallationFilePath(), wanted, StringComparison.OrdinalIgnoreCase));
        }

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

        public Content Content { get; set; } = new Content();

        public Verification Verification { get; set; } = new Verification();

        /// <summary>Where to download the file, the primary place first.</summary>
        public List<string> Locations { get; set; } = new List<string>();

        public string extractInstallationFilePath() => Normalize(Path);

        public string extractPrimaryDownloadLocation() => Locations.ElementAtOrDefault(0);

        public string extractSecondaryDownloadLocation() => Locations.ElementAtOrDefault(1);

        internal static string Normalize(string path)
        {
            return path.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        public override string ToString() => Path;
    }

    public class Content
    {
        public long Length { get; set; }
    }

    /// <summary>The file's expected digest, as hex.</summary>
    public class Verification
    {
        public string Algorithm { get; set; }
        public string Data { get; set; }
    }
}
