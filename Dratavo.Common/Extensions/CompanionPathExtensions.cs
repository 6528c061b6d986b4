using System;
using System.IO;

namespace Dratavo.Common.Extensions
{
    public static class CompanionPathExtensions
    {
        /// <summary>
        /// The parent of the nearest folder named name, the directory itself included, or null:
        /// for C:\Game\WTF\Account and "WTF" it is C:\Game. Names compare without regard to case.
        /// </summary>
        public static DirectoryInfo GetParentOf(this DirectoryInfo directory, string name)
        {
            for (var folder = directory; folder != null; folder = folder.Parent)
            {
                if (folder.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return folder.Parent;
            }
            return null;
        }

        /// <summary>The path with a directory separator at its end: "C:\Game" gives "C:\Game\".</summary>
        public static string PathWithDirectorySeparator(this string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
