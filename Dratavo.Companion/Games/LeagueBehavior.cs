/*
 * Finds the accounts used in a game install by reading the region from lcu.identities.settings and
 * account names from the .log file names in the Logs folder. It reports them through AddIdentity
 * and Change. Update picks a bin folder in this order: the given one, the last good one, then the
 * newest release folder, and then rescans. FileChanged rescans when a log appears in a Logs folder
 * next to lol.launcher.exe, and marks that file's account as current. Only logs written since
 * lol.cfg last changed count. Avatar and profile links are built from the region and the name.
 */
namespace Dratavo.Companion.Games
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using Dratavo.Common;
    using Dratavo.Common.Extensions;
    using Dratavo.Friends.Enums;
    using Dratavo.Logging;
    using Dratavo.Radium.Desktop;
    using Dratavo.Radium.Overlay;
    using Dratavo.Radium.Networking;

    [Export(typeof(IGameBehavior))]
    public class LeagueBehavior : GameBehaviorBase
    {
        /// <summary>
        /// Last bin folder that held lol.launcher.exe; used when a later Update gets a folder
        /// without it.
        /// </summary>
        string m_binPath;

        public override int GameID { get { return 341; } }

        public LeagueBehavior()
        {
            // Starting region before any scan reports one.
            this.InGameRegion = @"OCE";
            this.CharacterProfileButtonText = @"Summoner Profile";
        }

        protected override void Update(string installPath, string binPath)
        {
            try
            {
                //Respect guarded
                if (!Laguna.IsSystemScanningAllowed) { return; }

                if (CheckBinPath(binPath))
                {
                    this.m_binPath = binPath;
                }
                else
                {
                    // Fallback order: remembered folder first, then a search of the install's
                    // release folders.
                    binPath = this.m_binPath;
                    if (!CheckBinPath(binPath))
                    {
                        binPath = GetLatestRzdrPath(installPath);
                        if (binPath == null)
                        {
                            // The scan still runs with a null path, and UpdateIdentities returns
                            // at once.
                            Logger.Warn("Could not locate RZDR binaries for path: {0}", installPath);
                        }
                    }
                }

                this.UpdateIdentities(binPath, null, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        static bool CheckBinPath(string path)
        {
            return path != null && File.Exists(Path.Combine(path, @"lol.launcher.exe"));
        }

        static string GetLatestRzdrPath(string installPath)
        {
            var rzdrInfo = new DirectoryInfo(Path.Combine(installPath, @"RADS\projects\league_of_legends\releases"));
            FileInfo fileInfo;
            if (rzdrInfo.Exists) {
                var directories = from d in rzdrInfo.EnumerateDirectories()
                    orderby GetDirectoryVersion(d) descending, d.CreationTimeUtc descending
                    select d;
                // Takes the first folder in that order that really holds the launcher; folders
                // without it are skipped.
                fileInfo = directories.Select(d => new FileInfo(Path.Combine(d.FullName, @"lol.launcher.exe"))).FirstOrDefault(f => f.Exists);
            }
            else
            {
                // Without a releases tree, the launcher is expected directly in the install
                // folder.
                fileInfo = new FileInfo(Path.Combine(installPath, @"lol.launcher.exe"));
                if (!fileInfo.Exists)
                {
                    fileInfo = null;
                }
            }

            return fileInfo != null ? fileInfo.DirectoryName : null;
        }

        static Version GetDirectoryVersion(DirectoryInfo d)
        {
            Version result;
            // On failure result stays null, which is the value returned.
            Version.TryParse(d.Name, out result);
            return result;
        }

        public override string GetCharacterPage(string name, string region)
        {
            if (name == null || region == null)
            {
                return null;
            }

            try
            {
                // Both parts are escaped, so "Some Name" becomes "Some%20Name" in the path.
                return string.Format(@"http://www.lolking.net/summoner/{0}/{1}", Uri.EscapeDataString(region), Uri.EscapeDataString(name));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        protected override void FileChanged(object sender, FileSystemEventArgs e)
        {
            // guard from system scanning
            if (!Laguna.IsSystemScanningAllowed)
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(e.FullPath);
            if (!IsValidLoLIdentityFile(fileInfo))
            {
                return;
            }

            // The file must sit directly in a folder named Logs whose parent holds the launcher;
            // that parent then serves as the bin path.
            if (fileInfo.Directory == null || !fileInfo.Directory.Name.Equals(@"Logs", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DirectoryInfo parent = fileInfo.Directory.Parent;

            if (parent == null || !File.Exists(Path.Combine(parent.FullName, @"lol.launcher.exe")))
            {
                return;
            }

            // Passing the changed file makes its account the current one.
            this.UpdateIdentities(parent.FullName, e.FullPath, true);
        }

        void UpdateIdentities(string binPath, string changedFile, bool fromFileEvent)
        {
            if (binPath == null)
            {
                return;
            }

            string lolcfg = Path.Combine(binPath, @"lol.cfg");
            if (!File.Exists(lolcfg))
            {
                Logger.Warn("Unable to locate lol.cfg, bailing");
                return;
            }

            // The write time of lol.cfg is the cutoff, so logs older than the last region change
            // are ignored.
            DateTime lastRegionChange = File.GetLastWriteTimeUtc(lolcfg);

            string identitiesSettings = Path.Combine(binPath, @"lcu.identities.settings");
            if (!File.Exists(identitiesSettings))
            {
                Logger.Warn("lcu.identities.settings does not exist!");
                return;
            }

            string region = RegionFrom(identitiesSettings);

            var lolIdentityFiles = new DirectoryInfo(Path.Combine(binPath, @"Logs"));
            // Newest first, so accounts[0] is the most recently written account log.
            FileInfo[] accounts = lolIdentityFiles.Exists
                ? lolIdentityFiles.GetFiles().Where(f => IsValidLoLIdentityFile(f) && f.LastWriteTimeUtc >= lastRegionChange).OrderByDescending(f => f.LastWriteTimeUtc).ToArray()
                : new FileInfo[0];

            foreach (FileInfo account in accounts)
            {
                string accountId = IdentityFrom(account.FullName);
                // Each account is added with its log's write time and no current flag.
                AddIdentity(new GameIdentity(accountId,
                                             accountId,
                                             GameID,
                                             FriendPlatform.None,
                                             region,
                                             null,
                                             null,
                                             CacheAvatarUrl(region, accountId),
                                             null,
                                             default(bool?),
                                             new DateTime?(account.LastWriteTimeUtc),
                                             null,
                                             default(bool?)));
            }

            // Null when no file was passed, as from Update, or when the file isn't an identity
            // log.
            string currentId = IdentityFrom(changedFile);
            if (currentId == null)
            {
                if (accounts.Length != 0)
                {
                    // Falls back to the newest account, which the loop above has already added.
                    currentId = IdentityFrom(accounts[0].FullName);
                }
                else
                {
                    Logger.Warn("No identity files are present at the account path");
                }
            }
            else
            {
                // A file event adds the account again with the current flag set and the present
                // time.
                AddIdentity(new GameIdentity(currentId,
                                             currentId,
                                             GameID,
                                             FriendPlatform.None,
                                             region,
                                             null,
                                             null,
                                             CacheAvatarUrl(region, currentId),
                                             null,
                                             new bool?(true),
                                             new DateTime?(DateTime.UtcNow),
                                             null,
                                             default(bool?)));
            }

            // Called even when currentId is null because no identity files exist.
            Change(currentId, region);
        }

        static string IdentityFrom(string path)
        {
            if (path == null)
            {
                return null;
            }

            try
            {
                FileInfo file = new FileInfo(path);
                if (IsValidLoLIdentityFile(file))
                {
                    // Account name is the file name without extension, URL-unescaped:
                    // "My%20Name.log" gives "My Name".
                    return Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(file.Name));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        static string RegionFrom(string path)
        {
            try
            {
                // Takes the first line whose prefix matches "region:" in any case and uppercases
                // the rest, untrimmed: "Region:euw" gives "EUW", "region: euw" gives " EUW".
                string region = File.ReadAllLines(path)
                    .Where(l => l.ToLowerInvariant().StartsWith(@"region:"))
                    .Select(l => l.Remove(0, @"region:".Length).ToUpperInvariant())
                    .FirstOrDefault();

                switch (region)
                {
                    case "LIVE3":
                        return @"OCE";
                    case "GARENA":
                        return @"SG";
                    case null:
                        // With no region line, a path with a "Garena" parent gives SG; any other
                        // path gives MASTERS.
                        return IsGarena(path) ? @"SG" : @"MASTERS";
                    default:
                        return region;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        static bool IsValidLoLIdentityFile(FileInfo file)
        {
            // Accepts only .log files whose names don't start with lol_launcher or reg_oa_live.
            return file.Extension.Equals(@".log", StringComparison.OrdinalIgnoreCase)
                && !file.Name.StartsWith(@"lol_launcher", StringComparison.OrdinalIgnoreCase)
                && !file.Name.StartsWith(@"reg_oa_live", StringComparison.OrdinalIgnoreCase);
        }

        public override string GetAccountAvatarUrl(string preferredAvatarUrl)
        {
            if (this.InGameRegion == null || this.InGameName == null)
            {
                return base.GetAvatarUrl(preferredAvatarUrl);
            }

            return CacheAvatarUrl(this.InGameRegion, this.InGameName) ?? base.GetAvatarUrl(preferredAvatarUrl);
        }

        /// <summary>
        /// Region is lowercased and both parts escaped: "OCE" and "My Name" give
        /// ".../oce/My%20Name.png"; null when the region is unknown or HttpHelper rejects the URL.
        /// </summary>
        static string CacheAvatarUrl(string region, string name)
        {
            if (region == null)
            {
                return null;
            }

            region = Uri.EscapeDataString(region.ToLowerInvariant());
            name = Uri.EscapeDataString(name);
            string url = string.Format(@"http://avatar.lolking.net/{0}/{1}.png", region, name);
            return HttpHelper.IsValidUrl(url) ? url : null;
        }

        public static bool IsGarena(string fileName = null)
        {
            // With no name given, the current process's main module file is checked instead.
            if (string.IsNullOrEmpty(fileName))
            {
                using (ProcessEx process = ProcessEx.GetCurrentProcess())
                {
                    fileName = process.MainModuleFileName;
                }
            }

            // True when GetParentOf finds a "Garena" match for the path.
            return new DirectoryInfo(fileName).GetParentOf(@"Garena") != null;
        }
    }
}
