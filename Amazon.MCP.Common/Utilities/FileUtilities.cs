using System.IO;
using System.Linq;

namespace Amazon.MCP.Common.Utilities
{
    public static class FileUtilities
    {
        /// <summary>The bytes of all files under dir and its subfolders.</summary>
        public static long CalcDirectorySize(string dir)
        {
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>Deletes the folders under dir that hold no files, deepest first; dir itself stays.</summary>
        public static void DeleteEmptyFolders(string dir)
        {
            foreach (var sub in Directory.GetDirectories(dir))
            {
                DeleteEmptyFolders(sub);
                if (!Directory.EnumerateFileSystemEntries(sub).Any())
                    Directory.Delete(sub);
            }
        }
    }
}
