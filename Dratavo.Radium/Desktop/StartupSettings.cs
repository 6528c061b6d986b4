using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Dratavo.Radium.Desktop
{
    /// <summary>
    /// What the client was started with, and what it keeps for its next start (in startup.json in
    /// the data folder, written by Save).
    /// </summary>
    public static class StartupSettings
    {
        private static readonly Lazy<Stored> _stored = new Lazy<Stored>(Load);

        /// <summary>The language of the client's UI.</summary>
        public static string Locale { get; set; } = CultureInfo.CurrentUICulture.Name;

        /// <summary>The client's own data folder.</summary>
        public static string DataDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Twitch");

        /// <summary>Whether the client restarts itself elevated.</summary>
        public static bool RunElevated
        {
            get => _stored.Value.RunElevated;
            set => _stored.Value.RunElevated = value;
        }

        /// <summary>Arguments of a start that handed over to another, run by the next start.</summary>
        public static string[] PreviousStartupArgs
        {
            get => _stored.Value.PreviousStartupArgs;
            set => _stored.Value.PreviousStartupArgs = value;
        }

        /// <summary>The signed-in user's name.</summary>
        public static string Username
        {
            get => _stored.Value.Username;
            set => _stored.Value.Username = value;
        }

        /// <summary>True from start-up until an orderly shutdown; still true at a start after a crash.</summary>
        public static bool UnexpectedExit
        {
            get => _stored.Value.UnexpectedExit;
            set => _stored.Value.UnexpectedExit = value;
        }

        public static string LastClientVersion
        {
            get => _stored.Value.LastClientVersion;
            set => _stored.Value.LastClientVersion = value;
        }

        private static string StoredFile => Path.Combine(DataDirectory, "startup.json");

        public static void Save()
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(StoredFile, JsonConvert.SerializeObject(_stored.Value));
        }

        private static Stored Load()
        {
            return File.Exists(StoredFile) ? JsonConvert.DeserializeObject<Stored>(File.ReadAllText(StoredFile)) ?? new Stored() : new Stored();
        }

        private class Stored
        {
            public bool RunElevated { get; set; }
            public string[] PreviousStartupArgs { get; set; }
            public string Username { get; set; }
            public bool UnexpectedExit { get; set; }
            public string LastClientVersion { get; set; }
        }
    }
}
