/*
 * Watches a game install, reads per-character cache files under its account folders, and turns
 * each one into a GameIdentity that waits in a shared list until the game process exits. Update
 * records the install path and time, and the next Update or the exit scans that path; file-change
 * events scan single files at once. The realm domain comes from a registry value or else a JSON
 * launcher config, and it is also used to build a WoWClient once. That client fetches character
 * profiles, which are kept per character URI for one day.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.ComponentModel.Composition;
using App.Bootstrap;
using Dratavo.Common.Extensions;
using Dratavo.Common.IO;
using Dratavo.Friends.Enums;
using Dratavo.Logging;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.GameAPI;
using Dratavo.Radium.Overlay;
using Dratavo.Radium.Overlay.Hooking;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Dratavo.Companion.Games
{
	[Export(typeof(IGameBehavior))]
	public class WoWBehavior : GameBehaviorBase
	{
		private static readonly LogCategory _log;

		public override int GameID
		{
			get { return 1; }
		}

		/// <summary>
		/// UTC time of the latest Update; files written before it are skipped. It is reset to
		/// default on exit, so no time filter applies until the next Update.
		/// </summary>
		private DateTime _lastInstall;

		private string _lastInstallPath;
		/// <summary>
		/// Filled by scans and only handed to AddIdentities, then cleared, in ProcessExited.
		/// </summary>
		private readonly List<GameIdentity> _identitiesThatNeedScan;
		/// <summary>
		/// Stays null if no realm domain is found or construction throws; profile lookups and
		/// character pages are then skipped.
		/// </summary>
		private WoWClient _wowClient;
		private readonly Dictionary<string, CachedProfile> _profileCache;
		private static readonly TimeSpan _characterCacheExpiration;

		public WoWBehavior()
		{
			Bootstrapper.Initialize();
			_identitiesThatNeedScan = new List<GameIdentity>();
			_profileCache = new Dictionary<string, CachedProfile>();
		}

		static WoWBehavior()
		{
			Bootstrapper.Initialize();
			_log = new LogCategory(StringTable.HiddenStrings.Get(2032));
			_characterCacheExpiration = TimeSpan.FromDays(1);
		}

		/// <summary>
		/// Scans the path stored by the previous call, not the one passed in, so the first call
		/// only records. Example: Update(A) at t1, then Update(A) at t2 scans A, keeping files
		/// written since t1.
		/// </summary>
		protected override void Update(string installPath, string binPath)
		{
			if (!Laguna.IsSystemScanningAllowed)
			{
				return;
			}

			if (_lastInstallPath != null)
			{
				IdentifyCharacters(_lastInstallPath);
			}

			_lastInstall = DateTime.UtcNow;
			_lastInstallPath = installPath;
		}

		private void IdentifyCharacters(string installPath)
		{
			try
			{
				InitializeClient(installPath);

				string accountRoot = Path.Combine(installPath, StringTable.HiddenStrings.Get(1624), StringTable.HiddenStrings.Get(1634));
				if (!Directory.Exists(accountRoot))
				{
					return;
				}

				// Each match is passed with onlyCacheDate false, so its own write time becomes its
				// cache time.
				string[] characterDBs = Directory.GetFiles(accountRoot, StringTable.HiddenStrings.Get(1652), SearchOption.AllDirectories);
				IdentifyCharactersFromFiles(installPath, false, characterDBs);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}

		public override void ProcessExited(ProcessEventArgs e)
		{
			base.ProcessExited(e);
			if (!Laguna.IsSystemScanningAllowed)
			{
				return;
			}

			// One last scan, then reset so the next launch starts with no path and no time filter.
			if (_lastInstallPath != null)
			{
				IdentifyCharacters(_lastInstallPath);
				_lastInstall = default(DateTime);
				_lastInstallPath = null;
			}

			AddIdentities(_identitiesThatNeedScan);
			_identitiesThatNeedScan.Clear();
		}

		private void InitializeClient(string installPath)
		{
			if (_wowClient != null)
			{
				return;
			}

			string realmListDomain = GetWoWRealmListDomain(installPath);
			if (realmListDomain == null)
			{
				return;
			}

			try
			{
				_wowClient = new WoWClient(realmListDomain);
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}
		}

		private static string GetWoWRealmListDomain(string installPath)
		{
			// try using the registry first
			try
			{
				// A missing key or value falls through to the launcher config.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.HiddenStrings.Get(1674)))
				{
					if (key != null)
					{
						string realmList = (string)key.GetValue(StringTable.HiddenStrings.Get(150));
						if (realmList != null)
						{
							// Upper-casing gives both sources the same casing.
							return realmList.ToUpperInvariant();
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Warn(ex, StringTable.HiddenStrings.Get(166));
			}

			// otherwise, use the Launcher's config
			try
			{
				string launcherConfig = Path.Combine(installPath, StringTable.HiddenStrings.Get(246));
				if (File.Exists(launcherConfig))
				{
					string text = FileEx.ReadAllText(launcherConfig);
					var parsedConfig = JObject.Parse(text);

					// If either key is missing, indexing a null token throws; the catch logs a
					// warning and null is returned.
					JToken launcherSettings = parsedConfig[StringTable.HiddenStrings.Get(268)];
					return launcherSettings[StringTable.HiddenStrings.Get(284)].ToString().ToUpperInvariant();
				}
			}
			catch (Exception ex)
			{
				_log.Warn(ex, StringTable.HiddenStrings.Get(300));
			}

			return null;
		}

		protected override void FileChanged(object sender, FileSystemEventArgs e)
		{
			if (!Laguna.IsSystemScanningAllowed)
			{
				return;
			}

			var info = new FileInfo(e.FullPath);
			// Case-insensitive match on the file name alone; any other change is ignored.
			if (!info.Name.Equals(StringTable.HiddenStrings.Get(1652), StringComparison.OrdinalIgnoreCase))
			{
				return;	// Not a file we are looking for
			}

			// Find our parent folder
			var parent = info.Directory.GetParentOf(StringTable.HiddenStrings.Get(1624));
			if (parent == null)
				return;

			// onlyCacheDate true makes the cache time "now", so this file is never dropped by the
			// _lastInstall filter.
			IdentifyCharactersFromFiles(parent.FullName, true, new string[] { e.FullPath });
		}

		private void IdentifyCharactersFromFiles(string installPath, bool onlyCacheDate, params string[] cacheFiles)
		{
			if (installPath == null || !HasCharacterData(installPath))
			{
				return;
			}

			// Read again on each call and may be null; it is stored in every identity from this
			// batch.
			string realmListDomain = GetWoWRealmListDomain(installPath);

			string mostRecentRealm = null;
			string mostRecentCharacter = null;
			DateTime mostRecentDate = default(DateTime);

			// A base ending in a separator makes MakeRelativeUri resolve against the folder
			// itself, giving '/'-separated, escaped paths.
			var wtfBase = new Uri(installPath.PathWithDirectorySeparator());
			foreach (string path in cacheFiles)
			{
				var curFile = new Uri(path);
				string relativePath = wtfBase.MakeRelativeUri(curFile).OriginalString;
				if (!relativePath.StartsWith(StringTable.HiddenStrings.Get(1800), StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// Exactly six segments are needed; for "P/Q/Acc/Realm/Name/F", parts[2..4] are
				// account, realm and character.
				string[] parts = relativePath.Split('/');
				if (parts.Length != 6)
				{
					continue;
				}

				string account = Uri.UnescapeDataString(parts[2]);
				string realm = Uri.UnescapeDataString(parts[3]);
				string charName = Uri.UnescapeDataString(parts[4]);

				DateTime fileTime = File.GetLastWriteTimeUtc(path);
				// ">=" lets a later file with an equal write time win.
				if (fileTime >= mostRecentDate)
				{
					mostRecentCharacter = charName;
					mostRecentRealm = realm;
					mostRecentDate = fileTime;
				}

				string thumbnail = null;

				string description = null;
				int faction = -1;
				DateTime cacheTime = onlyCacheDate ? DateTime.UtcNow : fileTime;   // If we are only looking for file changes, assume that they want the date now
				if (cacheTime < _lastInstall)
				{
					continue;
				}

				// Without a client the identity keeps a null thumbnail and description and faction
				// -1.
				if (_wowClient != null)
				{
					JObject o = GetCharacterProfile(realm, charName, cacheTime);
					if (o != null)
					{
						thumbnail = _wowClient.GetThumbnail(o);
						description = _wowClient.GetDescription(o);
						string guildName = _wowClient.GetGuildName(o);
						if (guildName != null)
						{
							description = String.Format(StringTable.HiddenStrings.Get(1828), description, guildName);
						}
						faction = o.Value<int>(StringTable.HiddenStrings.Get(1850));
					}
				}

				_identitiesThatNeedScan.Add(new GameIdentity(charName, charName, GameID, FriendPlatform.Standard, realmListDomain, realm, account, thumbnail, description, onlyCacheDate, cacheTime) {Faction = faction});
			}

			// Runs once after the loop; if no file matched, both arguments are null.
			Change(mostRecentCharacter, mostRecentRealm);
		}

		private JObject GetCharacterProfile(string realm, string characterName, DateTime cacheTime)
		{
			// Check cache
			string fullPath = _wowClient.GetCharacterUri(realm, characterName);
			CachedProfile profile;
			// A hit needs either a cache time no newer than the entry, or an entry under a day
			// old. Example: cached at 10:00 on day 1, then asked on day 2 at 11:00 with cache time
			// 10:30 on day 2; neither holds, so it is fetched again.
			if (_profileCache.TryGetValue(fullPath, out profile) &&
			    (cacheTime <= profile.CachedAt || DateTime.UtcNow - profile.CachedAt <= _characterCacheExpiration))
			{
				_log.Debug(StringTable.HiddenStrings.Get(1868) + fullPath);
				return profile.Profile;
			}

			// Don't look up offline characters
			if (cacheTime < _lastInstall)
			{
				_log.Debug(StringTable.HiddenStrings.Get(1916) + fullPath);
				return null;
			}

			// Look up character
			JObject o = _wowClient.GetCharacterProfile(fullPath, new string[] { StringTable.HiddenStrings.Get(1976) });
			// The result is stored as returned, stamped now, replacing any older entry.
			_profileCache[fullPath] = new CachedProfile() {Profile = o, CachedAt = DateTime.UtcNow};
			return o;
		}

		/// <summary>
		/// True when either of two marker files exists directly under the folder; callers pass the
		/// install path.
		/// </summary>
		private static bool HasCharacterData(string accountRoot)
		{
			string datafiles = Path.Combine(accountRoot, StringTable.HiddenStrings.Get(1990));
			string mppq = Path.Combine(accountRoot, StringTable.HiddenStrings.Get(2008));
			return File.Exists(datafiles) || File.Exists(mppq);
		}

		/// <summary>
		/// Returns null when there is no client or the lookup throws.
		/// </summary>
		public override string GetCharacterPage(string name, string region)
		{
			try
			{
				if (_wowClient != null)
				{
					return _wowClient.GetCharacterPage(name, region);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex);
			}

			return null;
		}

		/// <summary>
		/// A value type, so TryGetValue hands back a copy; entries change only through the
		/// dictionary indexer.
		/// </summary>
		private struct CachedProfile
		{
			public JObject Profile;
			public DateTime CachedAt;
		}
	}
}
