using System;
using System.IO;

namespace Amazon.MCP.Common
{
    public static class Constants
    {
        private const string COMPANY = "Twitch";

        /// <summary>Where a crash came from.</summary>
        public enum CrashTypes
        {
            Appdomain
        }

        /// <summary>Per-user data: databases, crash logs.</summary>
        public static readonly string AppDataPathFull = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), COMPANY, "Fuel");

        /// <summary>Machine-wide data shared by every user.</summary>
        public static readonly string SystemDataPathFull = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), COMPANY, "Fuel");

        /// <summary>The folder the client's Dratavo logs are written to.</summary>
        public static readonly string DratavoLogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), COMPANY, "Logs");

        /// <summary>
        /// The data remover placed in the library that holds the game: library\_uninstaller\TwitchGameRemover.exe.
        /// </summary>
        public static string GetUninstallerExePathFromGamePath(string gamePath)
        {
            var libraryRoot = Path.GetDirectoryName(gamePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return Path.Combine(libraryRoot, "_uninstaller", "TwitchGameRemover.exe");
        }
    }
}
