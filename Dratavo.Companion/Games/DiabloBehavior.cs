/*
 * Tracks the player's in-game name and a second tag from the game's log file, and once a region
 * string is found it uses a DiabloClient to supply avatar and character-page links. Each Update
 * creates at most one client, then registers one LogFileWatcher per distinct full install path.
 * The watcher hands new log lines to OnLogFileEvent, which updates InGameName and m_ladderBtag and
 * raises OnChanged. GetAvatarUrl uses the client only when the client and both names are present,
 * and otherwise returns the base URL.
 */
namespace Dratavo.Companion.Games
{
    using Dratavo.Common.IO;
    using System.ComponentModel.Composition;
    using Dratavo.Logging;
    using Dratavo.Radium.Desktop;
    using Dratavo.Radium.GameAPI;
    using Dratavo.Radium.Networking;
    using Dratavo.Radium.Overlay;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;

    [Export(typeof(IGameBehavior))]
    public class DiabloBehavior : GameBehaviorBase
    {
        static readonly LogCategory Log = new LogCategory("Diablo Game Behavior");

        /// <summary>
        /// Keyed by full install path, compared case-insensitively, so paths that differ only in
        /// case share one watcher.
        /// </summary>
        readonly Dictionary<string, LogFileWatcher> m_logFileWatchers;

        /// <summary>
        /// Stays null until a "Starting another login for" line is seen, and while it is null
        /// GetAvatarUrl returns the fallback.
        /// </summary>
        string m_ladderBtag;

        /// <summary>
        /// Built once, for the first install whose region resolves; later installs reuse it.
        /// </summary>
        DiabloClient m_diabloClient;

        public override int GameID { get { return 414; } }

        public DiabloBehavior()
        {
            this.m_logFileWatchers = new Dictionary<string, LogFileWatcher>(StringComparer.OrdinalIgnoreCase);
        }

        protected override void Update(string installPath, string binPath)
        {
            //Shutdown if we are told to be guarded
            if (!Laguna.IsSystemScanningAllowed) { return; }

            try
            {
                this.CreateDiabloClient(installPath);
                // Normalizing before the lookup makes relative and absolute forms of one folder
                // map to one key, so repeated Update calls add no second watcher.
                var fullInstallPath = Path.GetFullPath(installPath);
                if (!this.m_logFileWatchers.ContainsKey(fullInstallPath))
                {
                    // Only the named log directly inside the install folder is watched, not
                    // subfolders.
                    this.m_logFileWatchers.Add(fullInstallPath, new LogFileWatcher(fullInstallPath, "Diablo III.log", this.OnLogFileEvent, SearchOption.TopDirectoryOnly));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        void CreateDiabloClient(string installPath)
        {
            if (this.m_diabloClient != null)
                return;//Only need to load 1 diablo client

            // Null means neither source gave a value; the field stays null, so the next Update
            // tries again.
            string region = DetermineInstalledRegion(installPath);
            if (region == null)
                return;//Not fully installed diablo install

            try
            {
                // If the constructor throws, the field stays null and InGameRegion is left
                // unchanged, so the next Update retries.
                this.m_diabloClient = new DiabloClient(region);
                this.InGameRegion = region;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        static string DetermineInstalledRegion(string installPath)
        {
            try
            {
                // The registry is tried first; the config file is read only when the key or value
                // is absent or reading throws.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\diablo3"))
                {
                    if (key != null)
                    {
                        string region = (string)key.GetValue(@"URL Protocol");
                        if (region != null)
                        {
                            return region;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error while getting Region from Registry.");
            }
            try
            {
                // The config sits in a ".battlenet" folder beside the install folder: for
                // "C:\Games\Diablo III" this resolves to "C:\Games\.battlenet\Battle.net.config".
                string bnetCfgPath = Path.Combine(installPath, @"..\.battlenet\Battle.net.config");
                if (File.Exists(bnetCfgPath))
                {
                    String str = FileEx.ReadAllText(bnetCfgPath); JObject cfg = JObject.Parse(str);
                    JToken bin = cfg["BIN"];
                    // A missing BIN or RootDir token makes this throw; the catch logs it and the
                    // method returns null.
                    return bin["RootDir"].ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error while getting Region from Battle.net.config");
            }
            return null;
        }

        void OnLogFileEvent(string path, List<string> lines)
        {
            // Changes are gathered over the whole batch so OnChanged fires at most once per call.
            bool flagChanged = false;
            foreach (var line in lines)
            {
                // LastIndexOf takes the text after the final marker: "x BattleTag: Name#1234 "
                // yields "Name#1234".
                int pos = line.LastIndexOf(@"BattleTag: ", StringComparison.InvariantCulture);
                if (pos != -1)
                {
                    string btag = line.Substring(pos + @"BattleTag: ".Length).Trim();
                    if (btag != this.InGameName)
                    {
                        this.InGameName = btag;
                        flagChanged = true;
                    }
                }

                pos = line.IndexOf(@"Starting another login for ", StringComparison.InvariantCulture);
                if (pos != -1)
                {
                    // The tag is the trimmed text between the marker and the next "<": "Starting
                    // another login for Name#1 <x>" gives "Name#1".
                    int partstart = pos + @"Starting another login for ".Length;
                    int partend = line.IndexOf("<", partstart, StringComparison.InvariantCulture);
                    string ladderBtag = line.Substring(partstart, partend - partstart).Trim();
                    // The unformatted "[{0}]" text is skipped, so it never replaces a real tag.
                    if (ladderBtag != @"[{0}]" && ladderBtag != this.m_ladderBtag)
                    {
                        this.m_ladderBtag = ladderBtag;
                        flagChanged = true;
                    }
                }
            }

            if (flagChanged)
                this.OnChanged();
        }

        public override string GetAvatarUrl(string preferredAvatarUrl)
        {
            string fallbackAvatarUrl = base.GetAvatarUrl(preferredAvatarUrl);
            // The client call needs both names, so any missing piece returns the base URL without
            // a request.
            if (this.m_diabloClient == null || this.InGameName == null || this.m_ladderBtag == null)
                return fallbackAvatarUrl;

            try
            {
                string avatar = this.m_diabloClient.GetAvatar(this.InGameName, this.m_ladderBtag);
                // A null answer from the client also falls back to the base URL.
                return avatar ?? fallbackAvatarUrl;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return fallbackAvatarUrl;
        }

        public override string GetCharacterPage(string name, string region)
        {
            try
            {
                // Only the name is passed; the region argument is not used, and null is returned
                // when no client exists.
                if (this.m_diabloClient != null)
                    return this.m_diabloClient.GetCharacterPage(name);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return null;
        }
    }
}
