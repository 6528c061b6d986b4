/*
 * Connects the client to the game store service through a shared listener and game library.
 * Initialize either waits for the migration-complete event, when a migration is wanted, or runs
 * FinalizeInitialization on a background task. That step registers the install, launch, update and
 * uninstall link commands and starts the listener core. Once the service proxy is connected, a
 * pending launch ID is popped and launched a single time.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using Amazon.MCP.Common.Contracts;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using Dratavo.Radium.Fuel;
using Dratavo.Radium.Fuel.Desktop;
using Dratavo.Radium.Fuel.Desktop.Adapters;
using Dratavo.Radium.Fuel.Desktop.Models;
using Dratavo.Radium.Fuel.Utilities;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Utilities;
using Dratavo.Logging;

namespace Dratavo.Radium.Plugins.Fuel
{
	[Export(typeof(IRadiumPlugin))]
	public class FuelPlugin : IRadiumPlugin, IDisposable, IFuelPlugin
	{
		/// <summary>
		/// Shared by all instances; every launch body is passed through it, with an 8-second
		/// window.
		/// </summary>
		static readonly PessimisticDebouncer LaunchDebouncer = new PessimisticDebouncer(TimeSpan.FromSeconds(8));

		readonly static LogCategory Logger = FuelUtility.Logger;
		readonly static FuelListener FuelListener = new FuelListener();

		/// <summary>
		/// Set the first time the proxy is seen connected, so the deferred-launch check runs once
		/// even though it is tried both at finalization and on every ServiceConnected event.
		/// </summary>
		volatile bool _isServiceProxyDependentDataInitialized;

		bool _wantRefreshLibrary;

		volatile bool _isInitializationFinalized;
		volatile bool _isBusy;
		DateTime _isBusyTimestamp;

		public bool IsInitialized { get; set; }

		public void Initialize()
		{
			if (IsInitialized)
			{
				return;
			}
			IsInitialized = true;

			Laguna.Initialize();

			Laguna.Fuel.SetFuelListener(FuelListener);
			Laguna.Fuel.MigrationComplete += FuelOnMigrationComplete;

			try
			{
				// A missing setting counts as None. With None or Provisional and a migration
				// wanted, the status is marked Provisional and setup waits for MigrationComplete;
				// any other status finalizes right away.
				switch (Dratavo.Radium.Desktop.Laguna.Config<FuelMigrationStatus?>(s => s.FuelMigrationStatus) ?? FuelMigrationStatus.None)
				{
					case FuelMigrationStatus.None:
					case FuelMigrationStatus.Provisional:
						if (MigrationUtility.WantsMigration())
						{
							Laguna.Fuel.MigrationStatus = FuelMigrationStatus.Provisional;
							return;
						}
						break;
				}
				TaskEx.TryRun(FinalizeInitialization);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error migrating fuel.");
			}
		}

		void FuelOnMigrationComplete(object sender, EventArgs e)
		{
			Laguna.Fuel.MigrationComplete -= FuelOnMigrationComplete;
			FinalizeInitialization();
			Laguna.Fuel.RaiseFuelInitialize();
		}

		void FinalizeInitialization()
		{
			// Reachable both from Initialize and from the migration handler; the flag turns a
			// second call into a no-op.
			if (_isInitializationFinalized)
			{
				return;
			}
			_isInitializationFinalized = true;

			FileRegistrationUtility.ReplaceRegistryKeysAsync();

			CommandProcessor.Register(URICommands.Install, (args, startup) => InstallProduct(new ProductId(args)));
			CommandProcessor.Register(URICommands.Launch, (args, startup) => LaunchProduct(args));
			CommandProcessor.Register(URICommands.Update, (args, startup) => UpdateProduct(new ProductId(args)));
			CommandProcessor.Register(URICommands.Uninstall, (args, startup) => UninstallProduct(new ProductId(args)));

			_wantRefreshLibrary = false;

			Logger.Info("FuelPlugin initialize");
			InitializeFuelCore();

			// Subscribing before the direct call means a connection made after the IsConnected
			// check still triggers the deferred work.
			BaseSingleton<ServiceProxy>.Instance.ServiceConnected += ServiceProxy_ServiceConnected;
			InitializeServiceProxyDependantData();
		}

		public Exception InitializeFuelCore()
		{
			return FuelListener.Initialize();
		}


		public bool LaunchProduct(string gameID)
		{
			BaseSingleton<FuelHelper>.Instance.LaunchStartTime = DateTime.UtcNow;

			// Initialize returns the failure instead of throwing. On failure the debounced body
			// never runs, the first-launch flag is cleared and false is returned.
			var ex = FuelListener.Initialize();

			if (ex != null)
			{
				Logger.Error(ex, $@"Failed to launch Fuel game {gameID}");
				FuelHelper.IsFirstLaunch = false;
				return false;
			}

			LaunchDebouncer.Debounce(async () =>
			{
				Logger.Info($"Launching game ID {gameID}");

				var pid = new ProductId(gameID);
				// Only this product is refreshed, so its state is current before its title is read
				// and it is launched.
				await BaseSingleton<FuelGameLibrary>.Instance.DoLibraryRefreshAsync(new[] {pid}, ELibraryRefreshType.Partial, false);

				// An ID that is not in the library gives an empty title.
				string gameName = BaseSingleton<FuelGameLibrary>.Instance.GetGameInfos().FirstOrDefault(g => g.ID == gameID)?.Title ?? @"";
				BaseSingleton<FuelHelper>.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.Launching, gameName));

				await BaseSingleton<FuelGameLibrary>.Instance.TryLaunchProduct(pid);
				FuelHelper.IsFirstLaunch = false;
			});

			// True only means the launch was handed to the debouncer, not that the game started.
			return true;
		}

		void ServiceProxy_ServiceConnected(object sender, EventArgs e)
		{
			try
			{
				InitializeServiceProxyDependantData();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		void InitializeServiceProxyDependantData()
		{
			if (!BaseSingleton<ServiceProxy>.Instance.IsConnected)
			{
				return;
			}

			if (_isServiceProxyDependentDataInitialized)
			{
				return;
			}
			_isServiceProxyDependentDataInitialized = true;

			TaskEx.TryRun(() =>
			{
				Logger.Info(@"FuelPlugin InitializeServiceProxyDependantData...");

				var launchGameID = BaseSingleton<FuelHelper>.Instance.TryPopFuelLaunchGameID();

				if (launchGameID != null)
				{
					Logger.Info($"Attempting deferred Fuel game launch {launchGameID}");
					LaunchProduct(launchGameID);
				}
				Logger.Info(@"FuelPlugin InitializeServiceProxyDependantData Complete");
			});
		}


		public void InstallProduct(ProductId pid)
		{
			// Each of these blocks on its task inside a background task, so the link command
			// callback returns at once.
			TaskEx.TryRun(() => BaseSingleton<FuelGameLibrary>.Instance.TryInstallProductAsync(pid).Result);
		}

		public void UninstallProduct(ProductId pid)
		{
			TaskEx.TryRun(() => BaseSingleton<FuelGameLibrary>.Instance.TryUninstallProduct(pid).Result);
		}

		public void UpdateProduct(ProductId pid)
		{
			TaskEx.TryRun(() => BaseSingleton<FuelGameLibrary>.Instance.TryUpdateProduct(pid).Result);
		}


		public void Load()
		{
			if (!IsInitialized)
			{
				Initialize();
			}

			if (IsLoaded)
			{
				return;
			}
			IsLoaded = true;
		}

		public bool IsLoaded { get; set; }
		public bool IsBusy
		{
			// Busy is reported only when the flag is set and the listener also asks to block
			// updates.
			get => _isBusy ? FuelListener?.WantBlockUpdate ?? false : false;
			set
			{
				_isBusy = value;

				if (_isBusy)
				{
					_isBusyTimestamp = DateTime.UtcNow;
				}
			}
		}

		public void DoPeriodicTasks()
		{
			try
			{
				if (_wantRefreshLibrary)
				{
					// Cleared before queuing, so one raised flag gives one full refresh.
					_wantRefreshLibrary = false;
					TaskEx.TryRun(() => BaseSingleton<FuelGameLibrary>.Instance.DoLibraryRefreshAsync().Result);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		public void Dispose()
		{
			// The listener is static, so disposing any instance disposes it for all.
			FuelListener.Dispose();
		}
	}
}
