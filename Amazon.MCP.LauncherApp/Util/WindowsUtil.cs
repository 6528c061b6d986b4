/*
 * Path helpers for the install pages (folder names from product ids, install folders under a
 * library root, prefix matching of folders) and the helper's quit.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.MCP.Common;

namespace Amazon.MCP.LauncherApp.Util
{
    public static class WindowsUtil
    {
        /// <summary>
        /// Drops the characters a file or folder name may not hold, e.g. "a:b/c" gives "abc".
        /// </summary>
        public static string RemoveInvalidPathnameChars(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Where(c => !invalid.Contains(c)).ToArray());
        }

        /// <summary>
        /// The path ending in the given folder: C:\Games with "prod" gives C:\Games\prod, and
        /// C:\Games\prod stays as it is.
        /// </summary>
        public static string EnsurePathHasValidEnding(string path, string ending)
        {
            var last = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.Equals(last, ending, StringComparison.InvariantCultureIgnoreCase)) return path;
            return Path.Combine(path, ending);
        }

        public static string EnsureTrailingSlash(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                return path;
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Ends the process at once, with a general failure or success as its exit code.
        /// </summary>
        public static void Quit(bool failed)
        {
            Environment.Exit(new ExitResult(failed ? EAppResult.Failure : EAppResult.Success).ToExitCodeInt());
        }
    }
}
