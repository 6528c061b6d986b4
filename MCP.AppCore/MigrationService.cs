/*
 * Runs a one-shot data migration and always ends the process through exit with an exit code built
 * from the worst result seen. It first moves the per-user and shared database folders, and a
 * failure there stops the run at once. It then builds an Autofac container to reach the game
 * library, uninstaller, OS driver and shortcut services, and uses them to move each library folder
 * and rewrite every install record. Finally it removes the old uninstall entry, folders and
 * desktop shortcut. In preview mode every step logs but none writes, so state read later still
 * shows the old layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MCP.Configurations.Configuration;
using Amazon.MCP.Common.Contracts;
using Autofac;
using Microsoft.Win32;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Serilog;
using System.Windows;
using Amazon.MCP.LauncherApp.UserInterface;
using Amazon.MCP.Common.Messages;

namespace MCP.AppCore
{
	public class MigrationService
	{
		/// <summary>
		/// Set at the top of Start before any logging, because sanitize reads it to mask the user
		/// name in every logged path.
		/// </summary>
		private static string _userName = "";

		public static void Start(AppCore appCore,
			BaseContextServices baseContextServices,
			ICrashDumper crash,
			IMetricsPlugin metrics,
			string clientid,
			bool previewMode)
		{
			var result = Amazon.MCP.Common.Contracts.EMigrationResult.Success;

			// Lower-cased so it matches the lower-cased paths built below when sanitize replaces
			// it.
			_userName = System.Environment.UserName.ToLowerInvariant();
			// Lower-cased so the StartsWith drive checks against game paths, which are also
			// lower-cased, ignore case.
			var newProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();
			var newAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).ToLowerInvariant();
			var oldUserAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			// Drive root of the Program Files (x86) folder, e.g. "c:\"; a library under it counts
			// as being on the primary drive.
			var newProgramFilesDrive = Path.GetPathRoot(newProgramFilesPath).ToLowerInvariant();
			var publicDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
			var publicStartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);

			try
			{
				var oldUserAppDataDBPath = Path.Combine(oldUserAppDataPath, @"Twitch\db");
				var userDbPath = Path.Combine(Constants.AppDataPathFull, @"db");

				if(!Directory.Exists(oldUserAppDataDBPath))
				{
					Log.Warning(sanitize($"Couldn't move user db dir, old path '{oldUserAppDataDBPath}' doesn't exist"));
				}
				else
				{
					// An existing target is deleted first, because Directory.Move throws when the
					// destination already exists.
					if(Directory.Exists(userDbPath))
					{
						Log.Warning(sanitize($"user db dir target path '{userDbPath}' already exists. Removing."));
						if(!previewMode)
						{
							Directory.Delete(userDbPath, true);
						}
					}

					// Directory.Move also needs the destination's parent to exist, so it is
					// created when missing.
					var userDbParent = Directory.GetParent(userDbPath).FullName;
					if(!Directory.Exists(userDbParent))
					{
						Log.Information(sanitize($"Create '{userDbParent}'"));
						if(!previewMode)
						{
							Directory.CreateDirectory(userDbParent);
						}
					}

					Log.Information(sanitize($"Moving user db dir '{oldUserAppDataDBPath}' => '{userDbPath}'"));
					if(!previewMode)
					{
						Directory.Move(oldUserAppDataDBPath, userDbPath);
					}
				}
			}
			catch(Exception e)
			{
				recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.FailureTerminate, "Couldn't move user db dir", e, metrics, MetricStrings.METRIC_MoveDbFailure);
				// exit calls Environment.Exit, so after a database move failure none of the later
				// steps run.
				exit(result);
			}

			try
			{
				var oldCommonAppDataDBPath = Path.Combine(newAppDataPath, @"Twitch\db");
				var commonDbPath = Path.Combine(Constants.SystemDataPathFull, @"db");

				if(!Directory.Exists(oldCommonAppDataDBPath))
				{
					Log.Warning(sanitize($"Couldn't move common db dir, old path '{oldCommonAppDataDBPath}' doesn't exist"));
				}
				else
				{
					// Same steps as the user database: clear the target, create its parent, then
					// move.
					if(Directory.Exists(commonDbPath))
					{
						Log.Warning(sanitize($"Common db dir target path '{commonDbPath}' already exists. Removing."));
						if(!previewMode)
						{
							Directory.Delete(commonDbPath, true);
						}
					}

					var commonDbParent = Directory.GetParent(commonDbPath).FullName;
					if(!Directory.Exists(commonDbParent))
					{
						Log.Information(sanitize($"Create '{commonDbParent}'"));
						if(!previewMode)
						{
							Directory.CreateDirectory(commonDbParent);
						}
					}

					Log.Information(sanitize($"Moving common db dir '{oldCommonAppDataDBPath}' => '{commonDbPath}'"));
					if(!previewMode)
					{
						Directory.Move(oldCommonAppDataDBPath, commonDbPath);
					}
				}
			}
			catch(Exception e)
			{
				recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.FailureTerminate, "Couldn't move common db dir", e, metrics, MetricStrings.METRIC_MoveDbFailure);
				exit(result);
			}

			try
			{
				// Any failure in building the container is rethrown from buildContainer and lands
				// in the outer catch, which records FailureTerminate.
				var container = buildContainer(appCore, baseContextServices, crash, metrics, clientid);

				var gameLibrary = container.Resolve<IInstalledGamesPlugin>();
				var uninstaller = container.Resolve<IUninstallPlugin>();
				var osDriver = container.Resolve<IOSDriver>();

				//migrate game libraries
				try
				{
					var installedGames = gameLibrary.All(10000);

					// One entry per distinct parent folder, compared in lower case; games at
					// "C:\Lib\A" and "c:\lib\B" give the single entry "c:\lib".
					var libraryDirs = installedGames.Select(g => Directory.GetParent(g.InstallDirectory).FullName.ToLowerInvariant()).Distinct().ToArray();

					Log.Information($"Moving {libraryDirs.Length} game libraries");
					foreach(var directory in libraryDirs)
					{
						try
						{
							// Both sides are lower-case, so "d:\lib" against a primary root of
							// "c:\" is false and the library goes to the secondary root for "d:\".
							var isPrimaryDrive = directory.StartsWith(newProgramFilesDrive);

							var newLocation = isPrimaryDrive ? osDriver.GetPrimaryLibraryRoot() : osDriver.GetSecondaryLibraryRoot(Path.GetPathRoot(directory));

							Log.Information(sanitize($"Migrating directory '{directory}' to '{newLocation}'"));

							// An existing target is not cleared; subfolders are moved into it,
							// merging with what is already there.
							if(Directory.Exists(newLocation))
							{
								Log.Warning(sanitize($"Path '{newLocation}' already exists, merging .."));
							}
							else
							{
								Log.Warning(sanitize($"Creating path '{newLocation}'"));
								if(!previewMode)
								{
									Directory.CreateDirectory(newLocation);
								}
							}

							try
							{
								Log.Information($"Updating directory permissions");
								if(!previewMode)
								{
									// A permission failure only records a Warning, and the library
									// move still goes ahead.
									osDriver.EnsureDirectoryAllUsersPermissions(newLocation);
								}
							}
							catch(Exception e)
							{
								recordError(ref result, EMigrationResult.Warning, $"Couldn't set permissions on '{newLocation}'", e, metrics, MetricStrings.METRIC_PermissionFailure);
							}

							// Only top-level subfolders are moved, one by one, so a failed move
							// records Failure for that folder and the rest still move.
							var subGamePaths = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);
							var allMoved = true;
							foreach(var path in subGamePaths)
							{
								var pathNewLocation = Path.Combine(newLocation, new DirectoryInfo(path).Name);
								try
								{
									var parent = Directory.GetParent(pathNewLocation).FullName;
									if(!Directory.Exists(parent))
									{
										Log.Information(sanitize($"Create '{parent}'"));
										if(!previewMode)
										{
											Directory.CreateDirectory(parent);
										}
									}

									Log.Information(sanitize($"Move '{path}' to '{pathNewLocation}'"));
									if(!previewMode)
									{
										Directory.Move(path, pathNewLocation);
									}
								}
								catch(Exception e)
								{
									allMoved = false;
									recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.Failure, $"Couldn't move game path from '{path}' to '{newLocation}'", e, metrics, MetricStrings.METRICS_GameMigrationFailure);
								}
							}

							try
							{
								Log.Information(sanitize($"Creating uninstaller path in '{newLocation}'"));

								// Because of the short-circuit, the uninstaller call is skipped
								// entirely in preview mode.
								if(!previewMode && !uninstaller.TryEnsureUninstallerExeInLibraryDir(newLocation))
								{
									recordError(ref result, EMigrationResult.Warning, $"Couldn't create uninstaller path in '{newLocation}'");
								}
							}
							catch(Exception e)
							{
								recordError(ref result, EMigrationResult.Warning, $"Couldn't create uninstaller path in '{newLocation}'", e);
							}

							try
							{
								Log.Information(sanitize($"Remove old library path '{directory}'"));

								// A folder that failed to move keeps its old library path.
								if(!previewMode && allMoved)
								{
									var removePath = directory;
									// Off the primary drive, the parent of the library folder is
									// deleted instead, but only when its name matches the literal;
									// any other name logs a Warning and only the library folder
									// itself goes.
									if(!isPrimaryDrive)
									{
										var info = Directory.GetParent(removePath);

										if(info.Name.ToLowerInvariant() == "twitch launcher")
											removePath = info.FullName;
										else
											recordError(ref result, EMigrationResult.Warning, $"Unexpected non-primary parent directory name '{info.FullName}'");
									}

									Directory.Delete(removePath, true);
								}
							}
							catch(Exception e)
							{
								recordError(ref result, EMigrationResult.Warning, $"Couldn't remove old library path", e);
							}
						}
						catch(Exception e)
						{
							// A failure for one library records Failure and the loop moves on to
							// the next library.
							recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.Failure, $"Couldn't move library path '{directory}'", e);
						}
					}

					var shortcuts = container.Resolve<IShortcutManager>();
					var entitlements = container.Resolve<IEntitlementsDatabase>();
					var registration = container.Resolve<IRegisterInstallation>();

					//migrate installed games
					foreach(var info in installedGames)
					{
						try
						{
							Log.Information($"Migrating installed game data for '{info.ProductTitle}'");

							var oldInstallDir = info.InstallDirectory;
							var installDirName = new DirectoryInfo(oldInstallDir).Name;
							var installDirParentPath = Directory.GetParent(oldInstallDir).FullName.ToLowerInvariant();
							// Picks the new root with the same drive test as the library loop, so
							// the record points where its folder was moved.
							var newLibraryRoot = installDirParentPath.StartsWith(newProgramFilesDrive) ? osDriver.GetPrimaryLibraryRoot() : osDriver.GetSecondaryLibraryRoot(Path.GetPathRoot(installDirParentPath));

							var newInstallDir = Path.Combine(newLibraryRoot, installDirName);
							// In preview mode the record keeps its old folder, so the
							// launch-config read and size below use the old path.
							if(!previewMode)
							{
								info.InstallDirectory = newInstallDir;
							}

							Log.Information(sanitize($"Installed game dir set to '{newInstallDir}'"));

							//cleanup old OS link
							try
							{
								Log.Information($"Removing old OS uninstaller link");

								if(!previewMode)
								{
									uninstaller.DeleteUninstallerOSLink(info.ProductId);
								}
							}
							catch(Exception e)
							{
								recordError(ref result, EMigrationResult.Warning, $"Couldn't remove old OS uninstaller link", e);
							}

							//remove old shortcuts
							Log.Information("Replacing shortcuts");
							// Each stored shortcut is deleted before new ones are made; a failing
							// delete escapes to the per-game catch and skips the rest of that
							// game.
							foreach(var oldShortcutPath in info.ShortcutLocations)
							{
								Log.Information(sanitize($"Deleting old shortcut at '{oldShortcutPath}'"));

								if(!previewMode)
								{
									File.Delete(oldShortcutPath);
								}
							}

							//add new shortcuts - start menu, desktop, os uninstall
							var productInfo = entitlements.Get(info.ProductId);
							// Without an entitlement entry, neither new shortcuts nor an uninstall
							// registration are made, but the record is still saved.
							if(productInfo == default(PersistantEntry))
							{
								recordError(ref result, EMigrationResult.Warning, $"Couldn't create shortcuts & register OS uninstall info for entitlement id '{info.ProductId.Id}' (no product info in entitlement DB)");
							}
							else
							{
								Log.Information("Creating new shortcuts");

								if(!previewMode)
								{
									// The list is emptied so the deleted paths are not kept; the
									// log then prints whatever the list holds after the call.
									info.ShortcutLocations = new List<string>();
									try
									{
										var shortcutSuccess = shortcuts.TryCreateShortcuts(productInfo, info, true);
										if(!shortcutSuccess)
										{
											// Thrown only to reach the catch below, so a false
											// return is recorded as a Warning like an exception.
											throw new Exception("Shortcut create failed");
										}
										Log.Information(sanitize($"Shortcuts added at '{String.Join(",", info.ShortcutLocations)}'"));
									}
									catch(Exception e)
									{
										recordError(ref result, EMigrationResult.Warning, "Error Creating shortcuts", e);
									}
								}

								try
								{
									Log.Information($"Create new OS uninstaller link");

									var launchConfig = container.Resolve<ILaunchConfigProvider>().GetLaunchConfig(info.InstallDirectory, "fuel.json");

									// The cast throws if the config is another type; that is
									// caught below and recorded as a Warning.
									var exePath = Path.Combine(info.InstallDirectory, ((LaunchConfigV2)launchConfig).Main.Command);

									if(!previewMode)
									{
										// Size is taken from the game's new folder after the move.
										registration.RegisterUninstaller(info.ProductId, productInfo, info, FileUtilities.CalcDirectorySize(info.InstallDirectory), exePath);
									}
								}
								catch(Exception e)
								{
									recordError(ref result, EMigrationResult.Warning, $"Couldn't add new uninstaller OS link", e);
								}
							}

							//save install info
							if(!previewMode)
							{
								gameLibrary.Save(info);
							}

							//handle regkeys
							foreach(var regkey in new string[] { "MCP.Plugin.Library", "MCP.Common.Utilities.HashCache" })
							{
								// Runs once for each game, so values under a shared library parent
								// are all moved on the first game, and later games find none left.
								var regkeyPath = $@"SOFTWARE\Twitch\{regkey}";
								try
								{
									var subkey = Registry.CurrentUser.OpenSubKey(regkeyPath, true);
									if(subkey == null)
									{
										Log.Warning($"Registry key doesn't exist, skipping: '{regkeyPath}'");
										continue;
									}

									var valueNames = subkey.GetValueNames();
									Log.Information(sanitize($"Searching for replacement keys at '{subkey.Name}'"));

									foreach(var valueName in valueNames)
									{
										// Value names are paths; the test ignores case because
										// installDirParentPath is lower-case.
										if(valueName.StartsWith(installDirParentPath, StringComparison.InvariantCultureIgnoreCase))
										{
											var val = subkey.GetValue(valueName);

											// Strips the old parent and its separator: parent
											// "d:\lib" and value "D:\Lib\Game\x.bin" give
											// "Game\x.bin", joined onto the new root.
											var path = Path.Combine(newLibraryRoot, valueName.Substring(installDirParentPath.Length + 1));

											Log.Information(sanitize($"Moving key HKCU\\{subkey.Name}:{valueName} to HKCU\\{subkey.Name}:{path}"));
											if(!previewMode)
											{
												subkey.DeleteValue(valueName);
												// The old value is deleted and rewritten under the
												// new name, always as a binary value.
												subkey.SetValue(path, val, RegistryValueKind.Binary);
											}
										}
									}
									subkey.Dispose();
								}
								catch(Exception e)
								{
									recordError(ref result, EMigrationResult.Warning, $"Error updating regkey HKCU\\{regkeyPath}", e);
								}
							}
						}
						catch(Exception e)
						{
							// FailureTerminate only raises the result here; the loop still goes on
							// to the next game.
							recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.FailureTerminate, $"Couldn't migrate all info for game '{info?.ProductId}'/'{info?.ProductTitle}'", e, metrics, MetricStrings.METRICS_GameFolderMigrationFailure);
						}
					} //foreach(installInfo)
				} //try...catch for game library migration
				catch(Exception e)
				{
					recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.FailureTerminate, $"Error migrating install info DB and game libraries", e);
				}

				//find uninstall data
				string install_location = "";
				try
				{
					var appName = "Twitch Launcher 1.0.0";
					// A null result is recorded as FailureContinue, and install_location stays
					// empty.
					var appUninstallKey = WindowsAppUtilities.TryGetUninstallRegkeyContainingProductKey(appName, true);
					if(appUninstallKey == null)
					{
						recordError(ref result, EMigrationResult.FailureContinue, $"Couldn't find {appName} in registry uninstall data");
					}
					else
					{
						try
						{
							if(!previewMode)
							{
								Log.Information("Getting InstallLocation regkey");
								// In preview mode this is not read, so install_location stays
								// empty and the folder list skips it; a non-string value also
								// gives null.
								install_location = appUninstallKey.OpenSubKey(appName).GetValue("InstallLocation") as string;
								Log.Information(sanitize($"InstallLocation regkey '{install_location}'"));
							}
						}
						catch(Exception e)
						{
							recordError(ref result, EMigrationResult.FailureContinue, $"Error getting install location", e);
						}
						try
						{
							if(!previewMode)
							{
								appUninstallKey.DeleteSubKey(appName);
							}
						}
						catch(Exception e)
						{
							recordError(ref result, EMigrationResult.FailureContinue, $"Error finding uninstall information", e);
						}
					}
				}
				catch(Exception e)
				{
					recordError(ref result, EMigrationResult.FailureContinue, $"Error finding uninstall information", e);
				}

				//remove old folders
				var foldersToRemove = new string[] {
					Path.Combine(oldUserAppDataPath, @"Twitch\CEFCache"),
					Path.Combine(oldUserAppDataPath, @"Twitch\Dumps"),
					Path.Combine(oldUserAppDataPath, @"Twitch\StreamingLogs"),
					Path.Combine(publicStartMenuPath, @"Programs\Twitch Launcher"),
					install_location
				};
				foreach(var folder in foldersToRemove)
				{
					// The empty or null install location and folders that do not exist are skipped
					// without any error.
					if(!String.IsNullOrEmpty(folder) && Directory.Exists(folder))
					{
						try
						{
							Log.Information(sanitize($"Removing path '{folder}'"));

							if(!previewMode)
							{
								Directory.Delete(folder, true);
							}
						}
						catch(Exception e)
						{
							recordError(ref result, EMigrationResult.FailureContinue, $"Error removing old path '{folder}'", e);
						}
					}
				}

				//remove old shortcuts
				var filesToRemove = new string[] {
					Path.Combine(publicDesktopPath, "Twitch Launcher.lnk"),
				};

				foreach(var file in filesToRemove)
				{
					try
					{
						if(File.Exists(file))
						{
							Log.Information(sanitize($"Removing file '{file}'"));

							if(!previewMode)
							{
								File.Delete(file);
							}
						}
					}
					catch(Exception e)
					{
						recordError(ref result, EMigrationResult.FailureContinue, $"Error removing old file '{file}'", e);
					}
				}

				if(container != null)
				{
					// The shutdown message carries the same exit code that exit passes to
					// Environment.Exit next.
					container.Resolve<IMessengerHub>().Publish(new FuelShutdownMessage(new ExitResult(result).ToExitCodeInt()));
				}
				exit(result);
			}
			catch(Exception e)
			{
				recordError(ref result, Amazon.MCP.Common.Contracts.EMigrationResult.FailureTerminate, $"General migration error", e);
			}

			// Reached only after the general catch, because the exit call in the try ends the
			// process.
			exit(result);
		}

		private static void recordError(
			ref Amazon.MCP.Common.Contracts.EMigrationResult result,
			Amazon.MCP.Common.Contracts.EMigrationResult addResult,
			string msg,
			Exception ex = null,
			IMetricsPlugin metrics = null,
			string metricString = null)
		{
			//NOTE: the order we do things here in is important. We need to log, set the result, then send metrics. 
			// There's no guarantee metrics won't end up terminating app, so it's important the result and log are both
			// handled first
			if(ex != null)
			{
				Log.Error(ex, sanitize(msg));
			}
			else
			{
				Log.Error(sanitize(msg));
			}

			// The comparison keeps the more severe of the two results, so later milder errors
			// never lower one already recorded.
			if(addResult > result)
			{
				result = addResult;
			}

			if(metrics != null)
			{
				// The counter is added only when a metrics plugin is passed, and it comes after
				// the log and result as the note above requires.
				metrics.AddCounter(MetricStrings.SOURCE_MigrationService, metricString);
			}
		}

		private static string sanitize(string str)
		{
			return str.Replace(_userName, "<user>");
		}

		private static void exit(Amazon.MCP.Common.Contracts.EMigrationResult result)
		{
			var exitCode = new ExitResult(result);
			Log.Information($"Migration exiting with result '{exitCode.ToString()}'");
			Environment.Exit(exitCode.ToExitCodeInt());
		}

		private static IContainer buildContainer(AppCore appCore,
			BaseContextServices baseContextServices,
			ICrashDumper crash,
			IMetricsPlugin metrics,
			string clientid)
		{
			var builder = new ContainerBuilder();

			// Registers the linked services and then each context module in a set order on the
			// same builder, before the app core adds its own.
			baseContextServices.PerformContainerLinkage(builder);

			new BaseContext(crash, metrics).Build(builder);
			new MCP.Configurations.Configuration.CoreContext().Build(builder);
			new MCP.Configurations.Configuration.WindowsContext().Build(builder);
			new MCP.Configurations.Configuration.StorageContext().Build(builder);
			var clientsContext = new MCP.Configurations.Configuration.ClientsContext();
			clientsContext.Build(builder, "https://api.twitch.tv", clientid, new int[] {1});
			new MCP.Configurations.Configuration.PersistenceContext().Build(builder);

			appCore.Build(builder);

			IContainer container = null;
			try

			{
				Log.Information("Constructing container, resolving dependencies");
				container = builder.Build();

				Log.Information("Container construction successful, running all IStartablePostContainerBuilds");
				// After the build, every registered IStartablePostContainerBuild is started in
				// resolve order before the container is returned.
				var startables = container.Resolve<IEnumerable<IStartablePostContainerBuild>>();
				foreach(var startable in startables)
				{
					Log.Information($"Starting component: {startable}");
					startable.StartPostContainerBuild();
				}

				Log.Information("Container init complete");
			}
			catch(Exception e)
			{
				Log.Fatal(e, $"Exception hit during Autofac '{e.Message}' ContainerBuilt:{container != null}");

				// The user sees a startup error box, and the exception is then rethrown so Start
				// records FailureTerminate and exits.
				MessageBox.Show(UIStrings.ERR_StartupFailure, UIStrings.ERR_StartupFailureTitle, MessageBoxButton.OK, MessageBoxImage.Hand);

				if(container != null)
				{
					// A shutdown message can only be published when the build itself succeeded and
					// a later startable failed.
					container.Resolve<IMessengerHub>().Publish(new FuelShutdownMessage(new ExitResult(Amazon.MCP.Common.EAppResult.Failure).ToExitCodeInt()));
				}

				throw;
			}

			return container;
		}
	}
}
