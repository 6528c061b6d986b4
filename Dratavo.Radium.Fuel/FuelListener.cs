/*
 * Connects the Fuel core to the desktop layer. Initialize starts FuelAppCore once under a static
 * lock and registers this object as a hub listener. It then wires token events from
 * FuelTokenManager and library events from FuelGameLibrary to handlers that pass them on to
 * Laguna.Fuel. Token login and refresh both hand the new pair to the login plugin resolved from
 * the Autofac container, and only a login also starts a library refresh; a service disconnect
 * clears the library. Dispose publishes a shutdown message on the hub set by AttachToHub, so
 * AttachToHub must have run first, and then detaches every handler Initialize attached.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Utilities;
using Dratavo.Logging;
using Dratavo.Radium.Fuel.Desktop;
using Dratavo.Radium.Fuel.Desktop.Models;
using Dratavo.Radium.Fuel.Utilities;
using MCP.AppCore;
using Dratavo.Radium.Networking;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Common;
using System;
using System.Linq;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.Common.Exceptions;
using Autofac;

namespace Dratavo.Radium.Fuel
{
  public sealed class FuelListener : IMessageHubListener, IDisposable
  {
      private static readonly LogCategory Logger = FuelUtility.Logger;
      /// <summary>
      /// Static, so the start happens once across all FuelListener instances and not just once per
      /// instance.
      /// </summary>
      private static readonly object FuelCoreLock = new object();

      private IMessengerHub _hub;
      public bool IsInitialized { get; private set; }
      /// <summary>
      /// Stays null after a successful start; on failure it holds the same exception that
      /// Initialize returns.
      /// </summary>
      public Exception FuelCoreInitializationFailure { get; private set; }
      /// <summary>
      /// Resolved from the container on every access rather than cached, so each use gets whatever
      /// the container's registration provides at that moment.
      /// </summary>
      private ITwitchLoginPlugin _login => FuelAppCore.Instance.Container.Resolve<ITwitchLoginPlugin>();

      /// <summary>
      /// Returns null on success or when already started, and the start exception on failure. A
      /// failed start leaves IsInitialized false and attaches no handlers, so a later call tries
      /// the start again.
      /// </summary>
      public Exception Initialize()
      {
          lock (FuelCoreLock)
          {
              if (IsInitialized)
                  return null;

              try
              {
                  FuelAppCore.Instance.Start(new LogCategory("Fuel"));
                  FuelAppCore.Instance.AddHubListener(this);
                  // Set only after both the start and the listener registration succeed.
                  IsInitialized = true;
              }
              catch (Exception ex)
              {
                  Logger.Error(ex, "Exception initializing fuel client");
                  FuelCoreInitializationFailure = ex;
                  return ex;
              }

              // Attached before FuelTokenManager.Initialize because that call runs the connect
              // path at once when the service is already up, and that path raises
              // OnTokenInvalidated synchronously.
              FuelTokenManager.Instance.OnTokenLogin += OnTokenLogin;
              FuelTokenManager.Instance.OnTokenLogout += OnTokenLogout;
              FuelTokenManager.Instance.OnTokenRefresh += OnTokenRefreshed;
              FuelTokenManager.Instance.OnTokenInvalidated += OnTokenInvalidated;

              ServiceProxy.Instance.ServiceDisconnected += ServiceProxy_ServiceDisconnected;

              FuelTokenManager.Instance.Initialize();

              FuelGameLibrary.Instance.RemoveDeleteMe();

              // Each library handler below forwards its event to Laguna.Fuel, either unchanged or
              // mapped to a library state.
              FuelGameLibrary.Instance.LibraryMessage += OnRaiseFuelLibraryMessage;
              FuelGameLibrary.Instance.LibraryInstallError += OnLibraryInstallError;
              FuelGameLibrary.Instance.LibraryUpdateBlockingActivity += OnLibraryUpdateBlockingActivity;
              FuelGameLibrary.Instance.LibraryLaunchError += OnLibraryLaunchError;
              FuelGameLibrary.Instance.LibraryGeneralError += OnLibraryGeneralError;
              FuelGameLibrary.Instance.LibraryRefreshStarted += OnLibraryRefreshStarted;
              FuelGameLibrary.Instance.LibraryStateChanged += OnLibraryStateChanged;
              FuelGameLibrary.Instance.LibraryRefreshCompleted += OnLibraryRefreshCompleted;
              FuelGameLibrary.Instance.LibraryQuery += OnLibraryQuery;

              return null;
          }
      }

      private void ServiceProxy_ServiceDisconnected(object sender, System.EventArgs e)
      {
          FuelGameLibrary.Instance.Clear();
      }

      public bool WantBlockUpdate => FuelGameLibrary.Instance.WantBlockUpdate;

      /// <summary>
      /// FuelTokenManager raises this only for the first token pair after a connect, so the library
      /// refresh runs once per login and not on every renewal.
      /// </summary>
      private void OnTokenLogin(string refreshToken, string accessToken)
      {
          SetToken(refreshToken, accessToken);

          // The delegate blocks on .Result instead of awaiting, so the work handed to
          // TaskEx.TryRun ends only when the refresh itself ends.
          TaskEx.TryRun(() => FuelGameLibrary.Instance.DoLibraryRefreshAsync().Result);
      }

      private void OnTokenRefreshed(string refreshToken, string accessToken)
      {
          SetToken(refreshToken, accessToken);
      }

      private void OnTokenLogout()
      {
          _login.InvalidateLogin();
      }

      private void OnTokenInvalidated()
      {
      }

      /// <summary>
      /// Passes the tokens in access-then-refresh order, the reverse of this method's parameters.
      /// If the plugin rejects the refresh token, a renewal is requested. It is not waited on
      /// here: the renewed pair arrives through the token manager only after this handler has
      /// returned. A failed renewal is logged.
      /// </summary>
      private void SetToken(string refreshToken, string accessToken)
      {
          try
          {
              _login.SetAuthTokens(accessToken, refreshToken);
          }
          catch (RefreshTokenInvalidTwitchAuthException ex)
          {
              Logger.Error(ex, "Fuel refresh auth failed (bad token?)");
              FuelTokenManager.Instance.TryRefreshTokenAsync().ContinueWith(t => Logger.Error(t.Exception, "Couldn't refresh token"),
                  System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
          }
      }

      private void OnRaiseFuelLibraryMessage(object sender, FuelLibraryMessageArgs e)
      {
          Laguna.Fuel.RaiseFuelLibraryMessage(e);
      }

      private void OnLibraryInstallError(object sender, FuelLibraryInstallErrorArgs e)
      {
          Laguna.Fuel.RaiseFuelLibraryInstallError(e);
      }

      private void OnLibraryUpdateBlockingActivity(object sender, FuelLibraryUpdateBlockingActivityArgs e)
      {
          Laguna.Fuel.RaiseUpdateBlockingActivity(e);
      }

      private void OnLibraryLaunchError(object sender, FuelLibraryLaunchErrorArgs e)
      {
          Laguna.Fuel.RaiseFuelLibraryLaunchError(e);
      }

      private void OnLibraryGeneralError(object sender, FuelLibraryGeneralErrorArgs e)
      {
          Laguna.Fuel.RaiseFuelLibraryGeneralError(e);
      }

      /// <summary>
      /// Every refresh type maps to the Loading state with an empty context.
      /// </summary>
      private void OnLibraryRefreshStarted(object sender, ELibraryRefreshType e)
      {
          Laguna.Fuel.RaiseFuelLibraryStateChanged(FuelLibraryState.Loading, "");
      }

      private void OnLibraryStateChanged(object sender, FuelGameLibrary.LibraryStateChangedEventArgs e)
      {
          Laguna.Fuel.RaiseFuelLibraryStateChanged(e.State, e.StateContext);
      }

      private void OnLibraryQuery(object sender, FuelLibraryQueryArgs e)
      {
          Laguna.Fuel.RaiseLibraryQuery(e);
      }

      /// <summary>
      /// Distinct removes repeated game entries within each dictionary; for example, two keys that
      /// map to the same game produce a single array element. The state then returns to Idle,
      /// pairing with the Loading raised when the refresh started.
      /// </summary>
      private void OnLibraryRefreshCompleted(object sender, FuelGameLibrary.LibraryRefreshEventArgs e)
      {
          Laguna.Fuel.RaiseFuelGameInfosChanged(FuelGameInfosChangedReason.LibraryRefreshed,
                  e.GamesAdded.Values.Distinct().ToArray(),
                  e.GamesModified.Values.Distinct().ToArray(),
                  e.GamesRemoved.Values.Distinct().ToArray());
          Laguna.Fuel.RaiseFuelLibraryStateChanged(FuelLibraryState.Idle, "");
      }

      /// <summary>
      /// Used for client fuel substitute service plugins, etc
      /// </summary>
      public void AttachToHub(IMessengerHub hub)
      {
          // Kept so Dispose can publish the shutdown message; the library receives the same hub.
          _hub = hub;
          FuelGameLibrary.Instance.AttachToHub(_hub);
      }

      public void Dispose()
      {
          _hub.Publish(new Amazon.MCP.Common.Messages.FuelShutdownMessage(0));

          // Mirrors the subscriptions made in Initialize. For FuelTokenManager's field-like
          // events, removing a handler that was never attached does nothing.
          FuelTokenManager.Instance.OnTokenLogin -= OnTokenLogin;
          FuelTokenManager.Instance.OnTokenLogout -= OnTokenLogout;
          FuelTokenManager.Instance.OnTokenRefresh -= OnTokenRefreshed;
          FuelTokenManager.Instance.OnTokenInvalidated -= OnTokenInvalidated;

          ServiceProxy.Instance.ServiceDisconnected -= ServiceProxy_ServiceDisconnected;

          FuelGameLibrary.Instance.LibraryMessage -= OnRaiseFuelLibraryMessage;
          FuelGameLibrary.Instance.LibraryInstallError -= OnLibraryInstallError;
          FuelGameLibrary.Instance.LibraryUpdateBlockingActivity -= OnLibraryUpdateBlockingActivity;
          FuelGameLibrary.Instance.LibraryLaunchError -= OnLibraryLaunchError;
          FuelGameLibrary.Instance.LibraryGeneralError -= OnLibraryGeneralError;
          FuelGameLibrary.Instance.LibraryRefreshStarted -= OnLibraryRefreshStarted;
          FuelGameLibrary.Instance.LibraryStateChanged -= OnLibraryStateChanged;
          FuelGameLibrary.Instance.LibraryRefreshCompleted -= OnLibraryRefreshCompleted;
          FuelGameLibrary.Instance.LibraryQuery -= OnLibraryQuery;
      }
  }
}
