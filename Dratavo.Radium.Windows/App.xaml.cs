/*
 * This is the WPF application class for the client. Static Main subscribes to RadiumApp events and
 * runs RadiumApp.Initialize and crash reporting, then passes the arguments to
 * SingleInstanceManager<App>. OnStartup handles elevation, game-launch state and the HTML manager,
 * then runs Application_Startup, whose last step sets RadiumApp.IsStarted. Activate receives the
 * instance manager's arguments and turns them into shutdown, URL launch, window display and
 * command processing. Shutdown goes through DoShutdown, which queues ShutdownSafely; that method
 * runs PrepareShutdown only while IsStarted is true. The static Logger is shared by all members
 * and is set in Main only after initialization succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Logging.Writers;
using Dratavo.Radium.Addons.Migration;
using Dratavo.Radium.Core;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Desktop.Adapters;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Fuel;
using Dratavo.Radium.Friends;
using Dratavo.Radium.Html;
using Dratavo.Radium.Settings;
using Dratavo.Radium.Tracking;
using Dratavo.Radium.Utilities;
using Dratavo.Radium.Voice;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.Radium.Windows.Services;
using System.Windows.Media.Effects;
using Dratavo.Radium.Windows.Startup;
using Microsoft.Win32;
using System.Windows.Shell;


namespace Dratavo.Radium.Windows
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application, IActivatable, IWeakEventListener
	{

		#region Fields

		// FPU stuff from cfSharp
		// https://code.google.com/p/cfsharp/source/browse/trunk/game/Util.cs
		// Okay, this is meant to fix some potential performance issues with .NET switching it's floating-point to 64-bit precision.
		private const int _RC_NEAR       = 0x00000000;
		private const int _PC_53         = 0x00010000;
		private const int _EM_INVALID    = 0x00000010;
		private const int _EM_ZERODIVIDE = 0x00000008;
		private const int _EM_OVERFLOW   = 0x00000004;
		private const int _EM_UNDERFLOW  = 0x00000002;
		private const int _EM_INEXACT    = 0x00000001;
		private const int _EM_DENORMAL = 0x00080000;
		/// <summary>
		/// The flags occupy separate bits, so the sum is a bitwise OR: 0x10000 + 0x10 + 0x8 + 0x4 +
		/// 0x2 + 0x1 + 0x80000 = 0x9001F. That selects round-to-nearest and 53-bit precision, and
		/// sets every exception-mask bit so those floating-point conditions are masked instead of
		/// trapping.
		/// </summary>
		private const int _CW_DEFAULT    = _RC_NEAR + _PC_53 + _EM_INVALID + _EM_ZERODIVIDE + _EM_OVERFLOW + _EM_UNDERFLOW + _EM_INEXACT + _EM_DENORMAL;
		/// <summary>
		/// Binds to the C runtime's _controlfp, which changes the floating-point control word of
		/// the calling thread and returns the new word. It is called once, from
		/// SetFrameworkDefaults.
		/// </summary>
		[DllImport("msvcrt.dll", EntryPoint = "_controlfp", CallingConvention = CallingConvention.Cdecl)]
		public static extern int _controlfp(int newControl, int mask);
		
		#endregion
		
		#region Static Fields

		/// <summary>
		/// Main copies this from RadiumApp.Logger only after RadiumApp.Initialize returns a result
		/// other than logging failure or Exit.
		/// </summary>
		static LogCategory Logger;

		/// <summary>
		/// Holds the window opened by RadiumAppOnShowUpdateCheck so that
		/// RadiumAppOnCloseUpdateCheck can close it and clear the reference.
		/// </summary>
		static UpdateCheckWindow _updateCheckWindow;

		/// <summary>
		/// Launch arguments have the form prefix followed by a URL, and GetValidLaunchUrls strips
		/// the prefix.
		/// </summary>
		public const string LaunchPrefix = "/launch=";
		/// <summary>
		/// A URL taken from a launch argument is opened only if it equals one of these entries
		/// exactly after trimming.
		/// </summary>
		public static string[] ValidLaunchUrls = { "http://www.brightwell.example", "http://www.brightwellvoice.example", "http://support.brightwell.example/entries/55038486-Voice-Support" };

		const string DratavoUrl = "http://www.brightwell.example";
		const string DratavoVoiceUrl = "http://www.brightwellvoice.example";
		const string DratavoClientSupport = "http://support.brightwell.example/entries/55038486-Voice-Support";

		private static bool _hasSubmittedCertValidationError = false;

		#endregion

		#region Init

		/// <summary>
		/// IsStarted stays false until Application_Startup finishes. With OnExplicitShutdown,
		/// closing windows never ends the app, so only the Shutdown calls made through DoShutdown
		/// and ShutdownSafely do.
		/// </summary>
		public App()
		{
			RadiumApp.IsStarted = false;

			ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}

		#endregion

		#region Events

		/// <summary>
		/// Returns true if the current thread is already STA or can be switched to STA. Any
		/// exception returns false, for example when the apartment of a running thread can no
		/// longer be changed, and Application_Startup then warns the user and shuts down.
		/// </summary>
		private bool IsValidThreadState()
		{
			try
			{
				if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
				{
					Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// OverrideMetadata may be applied only once per property and type, so this must run a
		/// single time per process. Application_Startup calls it inside a try block. When
		/// ReduceFramerate is set, every Timeline defaults to 15 frames per second.
		/// </summary>
		private void SetFrameworkDefaults()
		{
			if (BaseSettings<GlobalSettings>.Instance.ReduceFramerate)
			{
				Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata
				{
					DefaultValue = 15
				});
			}

			TextElement.FontFamilyProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(new FontFamily("Segoe UI")));
			TextElement.FontSizeProperty.OverrideMetadata(typeof(TextElement), new FrameworkPropertyMetadata(12.0));

			TextBlock.FontFamilyProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(new FontFamily("Segoe UI")));
			TextBlock.FontSizeProperty.OverrideMetadata(typeof(TextBlock), new FrameworkPropertyMetadata(12.0));

			try
			{
				// These ServicePointManager settings are process-wide. Assigning SecurityProtocol
				// replaces the protocol set with TLS 1.2 alone, and the connection limit of 64
				// applies per endpoint.
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.DefaultConnectionLimit = 64;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				// The callback accepts a certificate only when no policy errors are reported.
				// Otherwise it logs the request URI, the errors, the chain policy and the subject,
				// issuer, serial number, validity dates, thumbprint and status of each chain
				// element, then rejects the connection.
				ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
				{
					if (sslPolicyErrors == SslPolicyErrors.None)
					{ 
						return true;
					}
					
					Logger.Warn("[TLS] Certificate validation has failed.");
					// The sender is not always a WebRequest, so the cast uses as and the URI is
					// read with the null-conditional operator.
					var request = sender as WebRequest;
					Logger.Error("Certificate Chain", new 
					{
						RequestUri = request?.RequestUri,
						Errors = sslPolicyErrors,
						Policy = new 
						{
							chain.ChainPolicy.ApplicationPolicy,
							chain.ChainPolicy.CertificatePolicy,
							chain.ChainPolicy.RevocationMode,
							chain.ChainPolicy.RevocationFlag,
							chain.ChainPolicy.VerificationFlags,
							chain.ChainPolicy.VerificationTime,
							chain.ChainPolicy.UrlRetrievalTimeout
						},
						Elements = (from e in chain.ChainElements.Cast<X509ChainElement>()
							select new
							{
								Certificate = new
								{
									e.Certificate.Subject,
									e.Certificate.Issuer,
									e.Certificate.SerialNumber,
									e.Certificate.NotBefore,
									e.Certificate.NotAfter,
									e.Certificate.Thumbprint
								},
								Status = e.ChainElementStatus
							})
					});

					return false;
				};
			}
			catch (Exception ex)
			{
				// This message covers every ServicePointManager assignment above, not just
				// Expect100Continue.
				Logger.Error(ex, "Failed to set Expect100Continue.");
			}

			// http://stackoverflow.com/questions/106921/msvcr80-dll-error-in-my-managed-c-sharp-dll
			try
			{
				// The second argument is the mask that tells _controlfp which bits of the control
				// word to replace with bits from _CW_DEFAULT.
				_controlfp(_CW_DEFAULT, /*this constant has to be there*/0xfffff);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Main returns without starting the app when logging cannot be initialized (after showing
		/// a message box), when Initialize returns Exit (silently), or when crash reporting fails
		/// (after showing the error details).
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			// The handlers are attached before Initialize so that they are in place if these
			// events are raised during initialization.
			RadiumApp.ShowUpdateCheck += RadiumAppOnShowUpdateCheck;
			RadiumApp.CloseUpdateCheck += RadiumAppOnCloseUpdateCheck;
			RadiumApp.ShutdownRequested += (s, e) =>
			{
				DoShutdown(Application.Current as App);
			};

			var initializationResult = RadiumApp.Initialize(args);
			switch (initializationResult)
			{
				case RadiumAppInitializationResult.FailedLoggingInitialization:
					System.Windows.MessageBox.Show(RadiumApp.ApplicationTitle + " was unable to properly start, due a problem initializing its logging system. If you continue to receive this message, please re-install the application, and report the issue to Brightwell.", RadiumApp.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				case RadiumAppInitializationResult.Exit:
					return;

			}

			Logger = RadiumApp.Logger;

			try
			{
				CrashHandler.Initialize();
			}
			catch (Exception ex)
			{
				Logger.Error(ex,"Unable to initialize crash reporting!");
				System.Windows.MessageBox.Show(
					RadiumApp.ApplicationTitle + " was unable to initialize its crash reporting system and cannot start." + Environment.NewLine +
					Environment.NewLine +
					"Please report this issue to Brightwell by going to: https://support.brightwell.example" + Environment.NewLine +
					Environment.NewLine +
					"Details of this error are below:" + Environment.NewLine +
					Environment.NewLine +
					ex.CompleteDetails(), RadiumApp.ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			RadiumApp.CheckForSwitchToAlpha(args);

			AppHelper.BeginInvoke(() =>
			{
				// To avoid issue: Does not inherit dependency property value from the visual tree
				var tt = new ToolTip();

				tt.IsOpen = true;
				tt.IsOpen = false;
			});

			try
			{
				// Priority elevation is optional. A failure, such as lacking the rights to raise
				// the priority, is logged as a warning and startup continues.
				if (BaseSettings<GlobalSettings>.Instance.ProcessHighPriority)
				{
					Logger.Info("Elevating Process Priority");
					Thread.CurrentThread.Priority = ThreadPriority.Highest;
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                }
            }
			catch (Exception ex)
			{
				Logger.Warn(ex,"Unable to elevate process and thread priority");
			}

			try
			{
				Logger.Info("Initializing Single Instance Manager");

				// The /uac and /restart arguments go through ForceRun; every other launch goes
				// through a normal Run of a new manager.
				if (IsRestart(args))
				{
					SingleInstanceManager<App>.ForceRun(args);
				}
				else
				{
					new SingleInstanceManager<App>().Run(args);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private static void RadiumAppOnCloseUpdateCheck(object sender, EventArgs e)
		{
			try
			{
				if (_updateCheckWindow != null)
				{
					_updateCheckWindow.Close();
					_updateCheckWindow = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private static void RadiumAppOnShowUpdateCheck(object sender, CEventArgs<string> e)
		{
			try
			{
				_updateCheckWindow = new UpdateCheckWindow(e.Value);
				_updateCheckWindow.Show();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		/// <summary>
		/// Matches whole arguments exactly and is case-sensitive, so "/Restart" or "/restart=1"
		/// does not count.
		/// </summary>
		private static bool IsRestart(IList<string> args)
		{
			return args.Contains("/uac") || args.Contains("/restart");
		}

		/// <summary>
		/// Whether or not we are supposed to exit, without showing any visible sign that we are starting up.
		/// </summary>
		private static bool IsExit(IList<string> args)
		{
			return args.Contains("/exit");
		}

		private static bool IsLaunch(IList<string> args)
		{
			// Delegates to the string overload below for each argument.
			return args.Any(IsLaunch);
		}

		private static bool IsLaunch(string arg)
		{
			return !string.IsNullOrWhiteSpace(arg) && arg.StartsWith(LaunchPrefix);
		}

		/// <summary>
		/// Opens every whitelisted URL found in the arguments, in argument order.
		/// </summary>
		private static void Launch(IList<string> args)
		{
			var validUrls = GetValidLaunchUrls(args);

			foreach (var url in validUrls)
			{
				Launch(url);
			}
		}

		private static void Launch(string url)
		{
			// Passes the URL to Process.Start, so the system opens it with its registered handler.
			Process.Start(url);
		}

		/// <summary>
		/// Evaluated lazily inside the foreach in Launch. Example: the argument "/launch= X "
		/// becomes "X", which is opened only if "X" is in ValidLaunchUrls. Replace removes every
		/// occurrence of the prefix, not just the leading one.
		/// </summary>
		private static IEnumerable<string> GetValidLaunchUrls(IList<string> args)
		{
			var list = ValidLaunchUrls.ToList();
			return (from arg in args.Where(IsLaunch)
					select arg.Replace(LaunchPrefix, string.Empty).Trim()).Where(list.Contains);
		}

		/// <summary>
		/// Saves the exit state first, then stops the periodic tasks.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			RadiumApp.SaveExitState();

			BaseSingleton<PeriodicTasks>.Instance.Exit();
		}

		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			base.OnSessionEnding(e);

			// Tells the periodic tasks that the Windows session is ending, after the base class
			// has processed the event.
			BaseSingleton<PeriodicTasks>.Instance.EndSession();
		}

		/// <summary>
		/// If the process is already elevated, RunElevated is recorded. If RunElevated is set but
		/// the process is not elevated, and the arguments contain none of /startup, /updated or
		/// /error and no debugger is attached, the app tries to relaunch elevated. When that
		/// succeeds, the current arguments are stored in PreviousStartupArgs and this instance
		/// shuts down before any UI is created.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			
			Logger.Info("Application OnStartup");

			CrashHandler.AttachApplication(this);

			try
			{

				if (UacHelper.IsProcessElevated())
				{
					Logger.Info("Process is running in elevated mode");
					StartupSettings.RunElevated = true;
				}
				else if (StartupSettings.RunElevated
					&& !e.Args.Contains("/startup")
					&& !e.Args.Contains("/updated")
					&& !e.Args.Contains("/error")
					&& !Debugger.IsAttached)
				{
					if (UacHelper.ElevateProcess(e.Args))
					{
						Logger.Info("Restarting as an elevated process");
						if (e.Args != null && e.Args.Length > 0)
						{
							StartupSettings.PreviousStartupArgs = e.Args;
						}

						DoShutdown(this);
						return;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			try
			{
				// LaunchingGameWindow is initialized before the check, so a game-launch status
				// raised here has a window to report to.
				LaunchingGameWindow.Initialize();
				if (FuelHelper.IsLaunchingGame())
				{
					BaseSingleton<FuelHelper>.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.LaunchingGame, string.Empty));
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			try
			{
				BaseSingleton<HtmlManager>.Instance.Initialize();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to start UI.");
				// A failure here is logged and a RadiumApp shutdown is requested.
				RadiumApp.Shutdown();
			}

			Logger.Info("Initializing Component");
			// InitializeComponent loads App.xaml before Application_Startup runs the remaining
			// startup work.
			InitializeComponent();

			Logger.Info("Calling Application Startup Method");
			Application_Startup(this, e);

			base.OnStartup(e);
		}
		
		/// <summary>
		/// Set on the first exit or restart command. A second such command, arriving while the
		/// first shutdown is still pending, flushes the log and ends the process immediately.
		/// </summary>
		private bool _hasTriedToShutdown;

		/// <summary>
		/// Does nothing when no Application exists yet. Exit and restart commands return right
		/// after shutdown begins. Otherwise whitelisted URLs are launched, the main window is
		/// raised unless a game launch is requested, and finally each argument is passed to
		/// CommandProcessor.
		/// </summary>
		public void Activate(ReadOnlyCollection<string> args)
		{
			try
			{
				if (Current == null)
				{
					return;
				}

				if (IsExit(args))
				{
					Logger.Info("User is closing Brightwell from the taskbar menu.");
				}

				if (IsRestart(args) || IsExit(args))
				{
					if (_hasTriedToShutdown)
					{
						Logger.Warn("Failed to shutdown safely after receiving UAC command. Forcing application exit.");
						Dratavo.Logging.Logger.Flush();
						Environment.Exit(0);
						return;
					}

					_hasTriedToShutdown = true;
					Logger.Info("Received shutdown command from instance manager.");

					DoShutdown(this);
					return;
				}

				if (IsLaunch(args))
				{
					// Handle Launch URL command
					Launch(args);
				}

				if (ShouldShowWindow(args))
				{
					// Bring a second instance to the front of the z-stack and show it.
					AppHelper.Invoke(() =>
					{
						try
						{
							Laguna.Window.RaiseShowWindow();
						}
						catch (Exception ex)
						{
							Logger.Error(ex);
						}
					});
				}

				foreach (var arg in args)
				{
					CommandProcessor.ProcessCommand(arg);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		/// <summary>
		/// Returns false only when FuelHelper recognizes the arguments as a game launch. Null
		/// arguments or an exception return true.
		/// </summary>
		private static bool ShouldShowWindow(ReadOnlyCollection<string> args)
		{
			try
			{
				if (args != null)
				{
					if (FuelHelper.IsLaunchingGame(args.ToArray()))
					{
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to determine if window should be shown, showing anyways");
			}

			return true;
		}

		/// <summary>
		/// Queues ShutdownSafely on the dispatcher and hands TaskEx.Delay a 5000 value with a
		/// callback that exits with code 0, so the process ends even if shutdown stalls. It then
		/// calls app.Shutdown(0) through AppHelper.Invoke. If any of these calls throws, the
		/// process exits at once.
		/// </summary>
		private static void DoShutdown(App app)
		{
			try
			{
				AppHelper.BeginInvoke(ShutdownSafely);
				TaskEx.Delay(5000, d => Environment.Exit(0));
				AppHelper.Invoke(() => app.Shutdown(0));
			}
			catch
			{
				Environment.Exit(0);
			}
		}

		/// <summary>
		/// Each step has its own try block, so a failure is logged and startup continues. Only a
		/// failure to start the periodic tasks shows a message and shuts down.
		/// RadiumApp.ProcessStartup and InitializeFriends are not wrapped, so their exceptions
		/// propagate out of OnStartup.
		/// </summary>
		private static void Application_Startup(object sender, StartupEventArgs e)
		{
			var app = (App)sender;

			if (!app.IsValidThreadState())
	        {
		        Logger.Fatal("App has been launched with an invalid thread state. The user will be prompted, and the app terminated.");
				System.Windows.MessageBox.Show(RadiumApp.ApplicationTitle + " has been launched in an invalid state. Please relaunch " + RadiumApp.ApplicationTitle + " to continue.", RadiumApp.ApplicationTitle, MessageBoxButton.OK);
				DoShutdown(app);
	        }

			try
			{
				Logger.Info("Checking if Brightwell is running in Compatibility Mode...");
				RadiumApp.CheckCompatibilityMode();

				if (RadiumApp.IsCompatibilityMode)
				{
					Logger.Error("Brightwell is running in Compatibility Mode. Hooking will be disabled.");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			try
			{
				Logger.Info("Setting third-party license keys");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Unable to initialize data grid licensing system!");
			}

			try
			{
				Logger.Info("Setting .NET Framework defaults");
				app.SetFrameworkDefaults();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Unable to set framework defaults.");
			}

			RadiumApp.ProcessStartup(e.Args);
			Logger.Info("Launching client", new { Mode = RadiumApp.LaunchMode });

			// A weak listener lets the settings object notify App without holding a strong
			// reference to it. Changes to SoftwareModeRendering arrive in ReceiveWeakEvent.
			PropertyChangedEventManager.AddListener(BaseSettings<GlobalSettings>.Instance, app, "SoftwareModeRendering");

			try
			{
				UpdateRenderMode();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to update render mode!");
			}

			
			try
			{
				RadiumApp.MigrateLogin();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}


			try
			{
				// CPA-1327 - Replace old shortcuts with new ones
				FileUtility.ReplaceDratavoShortcuts();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to replace Brightwell shortcuts.");
			}

			try
			{
				// Arguments are trimmed and lower-cased, so "/AddonClient=X" also counts as a
				// migration launch.
				RadiumApp.V5MigrationLaunch = e.Args.Select(a => a.Trim().ToLower()).Any(arg => arg.Contains("/addonclient"));
				RadiumApp.V5MigrationCommand = GetV5MigrationCommand(e);
				RadiumApp.V5Exists = SettingsFinder.FindV5SettingsPath() != null;
				
				if (RadiumApp.V5MigrationLaunch)
				{
					DratavoClient.Plugins.Addons.AddonsPlugin.MigrateV5Login(); // Make sure including this class in MigrationWindows.dll is required
				}
				
				if (Utility.HasLegacyStartupFile())
				{
					Logger.Warn("Legacy DratavoClientStartup.ccip exists");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			
			try
			{
				Logger.Info("Refreshing Taskbar Notification Area in case " + RadiumApp.ApplicationTitle + " icon is not cleaned up.");
				TaskBarUtil.RefreshNotificationArea();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			RadiumApp.InitializeFriends();
	
			try
			{
				Logger.Info("Initializing Periodic Tasks");
				// The tracker must be installed before the timer starts. The reporting log writer
				// is added only after both succeed, and its own failure is only logged.
				BaseSingleton<PeriodicTasks>.Instance.Implementation.InitializeTracker(new WindowsTracker());
				BaseSingleton<PeriodicTasks>.Instance.StartTimer();
				try
				{
					Dratavo.Logging.Logger.AddLogWriter(new ReportingLogWriter());
				}
				catch(Exception e1)
				{
					Logger.Error("Unable to add reporting log writer.",e1);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Unable to initialize timer!");
				System.Windows.MessageBox.Show("An unrecoverable error has occurred while starting the " + RadiumApp.ApplicationTitle + " timer engine. If you continue to receieve this message, please re-install " + RadiumApp.ApplicationTitle + " to repair any files that may be corrupt.", RadiumApp.ApplicationTitle, MessageBoxButton.OK);
				DoShutdown(app);
				return;
			}

			try
			{
				// StartupProcess receives the launch mode and whether the previous run ended
				// unexpectedly.
				new StartupProcess(RadiumApp.LaunchMode, RadiumApp.UnexpectedExit).Start();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			RadiumApp.IsStarted = true;

		}

		/// <summary>
		/// Returns the lower-cased text between the first and second "=" of the first argument that
		/// contains "/addonclient". For example, " /AddonClient=Install " gives "install" and
		/// "a/addonclient=b=c" gives "b". An argument without "=", no matching argument or an
		/// exception returns null.
		/// </summary>
		private static string GetV5MigrationCommand(StartupEventArgs e)
		{
			try
			{
				var migrationCommandArg = e.Args.Select(a => a.Trim().ToLower()).FirstOrDefault(arg => arg.Contains("/addonclient"));
				if (migrationCommandArg == null)
				{
					return null;
				}
				
				var split = migrationCommandArg.Split('=');
				if (split.Length < 2)
				{
					return null;
				}

				return split[1].Trim().ToLower();
			}
			catch (Exception ex)
			{
				Logger.Error(ex,"Unable to parse v5 migration command");
				return null;
			}
		}

		/// <summary>
		/// After an unexpected exit the render mode is left as it is. Otherwise the process uses
		/// the default hardware pipeline. Later changes to SoftwareModeRendering are applied by
		/// ReceiveWeakEvent.
		/// </summary>
		private static void UpdateRenderMode()
		{
			Logger.Info("Updating render mode");
			if (RadiumApp.UnexpectedExit)
			{
				Logger.Warn("The client exited unexpectedly the last time it run. Hardware mode rendering will not be enabled.");
				return;
			}

			// CCSD-1356: fixing it to the hardware renderer should speed up further application setting changes
			RenderOptions.ProcessRenderMode = RenderMode.Default;
		}

		/// <summary>
		/// For property-change notifications it reads SoftwareModeRendering now, then applies
		/// SoftwareOnly or Default on the UI thread through BeginInvoke. It returns true for every
		/// event it receives.
		/// </summary>
		public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(PropertyChangedEventManager))
			{
				var processRendermode = BaseSettings<GlobalSettings>.Instance.SoftwareModeRendering ? RenderMode.SoftwareOnly : RenderMode.Default;
				AppHelper.BeginInvoke(() => {
					RenderOptions.ProcessRenderMode = processRendermode;
				});
			}

			return true;
		}

		/// <summary>
		/// Each step is isolated, so one failure does not skip the rest. Order: save settings and
		/// clear UnexpectedExit (so the next launch may enable hardware rendering in
		/// UpdateRenderMode), sync the open-on-startup shortcut, then shut down voice, core,
		/// friends and power. The core is shut down before it is saved to disk.
		/// </summary>
		public static void PrepareShutdown()
		{

			try
			{
				BaseSettings<GlobalSettings>.Instance.IsFirstRun = false;
				BaseSettings<GlobalSettings>.Instance.Save();
				StartupSettings.UnexpectedExit = false;
				StartupSettings.LastClientVersion = RadiumApp.ApplicationVersion.ToString();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "CClientApp - DoShutdown - Exception occurred while saving settings");
			}

			try
			{
				// The selector returns null when the general settings are missing, so the shortcut
				// is changed only when the setting is actually known.
				var launchOnLogin = Laguna.Config(s =>
				{
					if (s?.Settings?.General == null)
					{
						return null;
					}
					return (bool?)s.Settings.General.OpenOnStartup;
				}, null, false);

				if (launchOnLogin.HasValue)
				{
					StorageAdapter.EnsureOpenOnStartupShortcut(launchOnLogin.Value);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			try
			{
				BaseSingleton<VoiceManager>.Instance.Shutdown();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			try
			{
				CoreManager.Shutdown();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "CClientApp - DoShutdown - Exception while shutting down core");
			}

			try
			{
				CoreManager.SaveToDisk(true);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "CClientApp - DoShutdown - Exception while saving to disk");
			}

			try
			{
				BaseSingleton<FriendsManager>.Instance.Shutdown();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
			try
			{
				BaseSingleton<PowerManager>.Instance.Shutdown();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}
		
		/// <summary>
		/// RequestShutdown is raised whatever the state. If the app never finished starting, the
		/// method returns before PrepareShutdown, disposal and Shutdown, and ending the process is
		/// left to DoShutdown's delayed exit.
		/// </summary>
		public static void ShutdownSafely()
		{
			Logger.Info("Starting Shutdown");
			Laguna.Window.RaiseRequestShutdown();

			if (!RadiumApp.IsStarted)
			{
				Logger.Error("Application is not started while shutting down. Forcing a shutdown.");
				return;
			}

			PrepareShutdown();

			try
			{
				if (Current.MainWindow is BasicMainWindow mainWindow)
				{
					mainWindow.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}

			// Clearing the flag makes any later call return before PrepareShutdown, so the
			// shutdown work runs at most once per successful startup.
			RadiumApp.IsStarted = false;

			Logger.Info("Shutdown Completed");

			Current?.Shutdown();
		}

		#endregion
	}
}
