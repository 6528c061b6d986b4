/*
 * Tracks whether a usable token pair exists and turns service connection changes into token
 * events. On connect it marks the next pair as the first one and asks Laguna.Fuel to renew the
 * refresh token. The renewed pair comes back through RefreshTokenRenewedEvent into SetTokens,
 * which raises OnTokenLogin for the first pair after a connect and OnTokenRefresh for later ones.
 * On disconnect it goes Inactive, raises OnTokenInvalidated and then OnTokenLogout, and resets the
 * first-pair flag.
 */
using Amazon.MCP.Common.Exceptions;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Fuel.Desktop;
using Dratavo.Radium.Fuel.Utilities;
using Dratavo.Radium.Networking;
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Dratavo.Radium.Fuel
{
    // Ensures the token is always valid and up-to-date
    // Essentially equivalent to a credential manager in CLH3
    public sealed class FuelTokenManager : BaseSingleton<FuelTokenManager>, IDisposable
    {
        private static readonly LogCategory Logger = FuelUtility.Logger;
        
        /// <summary>
        /// Disabled is the default value of _state before Initialize runs. After that, the state
        /// moves only among Inactive, Refreshing and Active and never returns to Disabled.
        /// </summary>
        private enum TokenState
        {
            Disabled,
            Inactive,
            Refreshing,
            Active
        }

        /// <summary>
        /// True means the next pair that SetTokens receives is reported as a login rather than a
        /// refresh; it is set again by Initialize, by each connect and by each logout.
        /// </summary>
        private bool _firstRefreshPending = true;
        private TokenState _state;

        /// <summary>
        /// Reports the service connection itself, while IsLoggedIn reports whether a token pair has
        /// been accepted; the two differ while a renewal is in flight.
        /// </summary>
        public bool IsUserLoggedIn => ServiceProxy.Instance.IsConnected;

        public bool IsLoggedIn => _state == TokenState.Active;

        // State changes
        public event Action OnTokenLogout;
        public event Action OnTokenInvalidated;

        // We have a token we can use
        public event Action<string, string> OnTokenRefresh;
        public event Action<string, string> OnTokenLogin;

        public void Initialize()
        {
            _state = TokenState.Inactive;
            _firstRefreshPending = true;

            ServiceProxy.Instance.ServiceConnected += ServiceProxy_ServiceConnected;
            ServiceProxy.Instance.ServiceDisconnected += ServiceProxy_ServiceDisconnected;

            Laguna.Fuel.RefreshTokenRenewedEvent += FuelAdapter_RefreshTokenRenewedEvent;

            // Runs the connect path directly, because no ServiceConnected event arrives for a
            // connection that already exists.
            if (ServiceProxy.Instance.IsConnected)
            {
                // already logged in when fuel comes up
                OnLagunaLogin();
            }
        }

        /// <summary>
        /// Raises OnTokenInvalidated and switches to Refreshing before the renewal starts, so
        /// IsLoggedIn stays false until SetTokens receives the new pair. The method always returns
        /// true; a failed renewal shows up as a faulted task instead.
        /// </summary>
        public async Task<bool> TryRefreshTokenAsync()
        {
            Logger.Info("Renewing Fuel refresh token");

            OnTokenInvalidated?.Invoke();
            _state = TokenState.Refreshing;

            await Laguna.Fuel.RenewRefreshToken();

            return true;
        }

        public void InvalidateToken()
        {
            _state = TokenState.Inactive;

            OnTokenInvalidated?.Invoke();
        }


        private void ServiceProxy_ServiceConnected(object sender, EventArgs e)
        {
            OnLagunaLogin();
        }

        private void ServiceProxy_ServiceDisconnected(object sender, EventArgs e)
        {
            OnLagunaLogout();
        }

        private void FuelAdapter_RefreshTokenRenewedEvent(object sender, Desktop.Adapters.RefreshTokenRenewedEventArgs e)
        {
            SetTokens(e.RefreshToken, e.AccessToken);
        }

        /// <summary>
        /// Sets Active first, then raises exactly one of the two events depending on the first-pair
        /// flag. The flag is cleared before OnTokenLogin is raised, so a handler that calls back in
        /// gets OnTokenRefresh.
        /// </summary>
        public void SetTokens(string refreshToken, string accessToken)
        {
            try
            {
                try
                {
                    _state = TokenState.Active;

                    if (_firstRefreshPending)
                    {
                        _firstRefreshPending = false;
                        OnTokenLogin?.Invoke(refreshToken, accessToken);
                    }
                    else
                    {
                        OnTokenRefresh?.Invoke(refreshToken, accessToken);
                    }
                }
                catch (AggregateException ex)
                {
                    // Handlers that wait on tasks throw AggregateException. Rethrowing its inner
                    // exception with its original stack lets the typed catch below see the
                    // underlying auth failure.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
            catch (InvalidTwitchAuthException ex)
            {
                Logger.Error(ex, "Fuel token failed to renew");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void OnLagunaLogout()
        {
            if (_state == TokenState.Disabled)
            {
                Logger.Warn("Logged out in FuelTokenManager before Fuel initialized");
                return;
            }

            // Invalidated before OnTokenLogout is raised, so logout handlers already see
            // IsLoggedIn as false.
            InvalidateToken();

            _firstRefreshPending = true;

            OnTokenLogout?.Invoke();
        }

        private void OnLagunaLogin()
        {
            if (_state == TokenState.Disabled)
            {
                Logger.Warn("Logged in in FuelTokenManager before Fuel initialized");
                return;
            }
            
            try
            {
                // rarely hit, but happens
                if (!ServiceProxy.Instance.IsConnected)
                    return;

                _firstRefreshPending = true;

                // The returned task is not awaited. An async method puts every exception it
                // throws, such as one from an OnTokenInvalidated handler or a failed renewal, on
                // that task, so a faulted task is handled as the catch below handles the rest.
                TryRefreshTokenAsync().ContinueWith(t =>
                {
                    Logger.Error(t.Exception);
                    InvalidateToken();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                InvalidateToken();
            }
        }
        
        /// <summary>
        /// Detaches the handlers that Initialize attached.
        /// </summary>
        public void Dispose()
        {
            ServiceProxy.Instance.ServiceConnected -= ServiceProxy_ServiceConnected;
            ServiceProxy.Instance.ServiceDisconnected -= ServiceProxy_ServiceDisconnected;


            Laguna.Fuel.RefreshTokenRenewedEvent -= FuelAdapter_RefreshTokenRenewedEvent;
        }
    }
}
