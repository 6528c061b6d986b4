/*
 * Keeps the user's OAuth tokens and profile in the user storage plugin and decides when the access
 * token must be renewed. _nextRefresh holds a UTC deadline. SetAuthTokens moves it
 * LOGIN_TIMEOUT_MINUTES ahead. EnsureLoggedInAndTokenValid trades the stored refresh token for new
 * tokens once the deadline has passed, and HandleAccessTokenFailure sets it to MinValue to force
 * that exchange. The validating getters run this check first, and InvalidateLogin removes the user
 * and publishes a logout message.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Clients.Kraken;
using Serilog;
using System;
using System.Collections.Generic;

namespace Amazon.MCP.Plugin.TwitchLogin
{
    public class TwitchLoginPlugin : ITwitchLoginPlugin, ITwitchTokenProvider
    {
        /// <summary>
        /// Lifetime assumed for a new access token; it is public, static and not readonly, so a
        /// change applies to every instance.
        /// </summary>
        public static int LOGIN_TIMEOUT_MINUTES = 230;
  
        private readonly IMessengerHub _hub;
        private readonly KrakenClient _krakenClient;
        private readonly IdentityClient _identity;
        private readonly ITwitchUserStoragePlugin _twitchUserStorage;
        private readonly IClock _clock;
        private readonly IMetricsPlugin _metrics;
        /// <summary>
        /// Starts at MinValue, so unless SetAuthTokens has run first, the first validation treats
        /// the token as expired and refreshes it.
        /// </summary>
        private DateTime _nextRefresh = DateTime.MinValue;

        public TwitchLoginPlugin(
            IMessengerHub tinyMessengerHub,
            KrakenClient krakenClient,
            IdentityClient identityClient,
            ITwitchUserStoragePlugin twitchUserStorage,
            IClock clock,
            IMetricsPlugin metrics
            )
        {
            _hub = tinyMessengerHub;
            _krakenClient = krakenClient;
            _identity = identityClient;
            _twitchUserStorage = twitchUserStorage;
            _clock = clock;
            _metrics = metrics;
        }

        public string GetGameToken(string clientid, IEnumerable<string> scopes)
        {
            // Waits on the async identity call through Result, passes this plugin as the token
            // source and returns the token field of the reply.
            return _identity.FetchGameToken(clientid, this, scopes).Result.token;
        }

        public void HandleAccessTokenFailure(bool setExtendedKrakenData = true) {
            Log.Information("[TLG] AuthFailure forced OAuth token refresh");
            _nextRefresh = DateTime.MinValue; //force a refresh
            // With the deadline at MinValue, this call always exchanges the refresh token,
            // provided a valid user is stored.
            EnsureLoggedInAndTokenValid(setExtendedKrakenData);
        }


        public void EnsureLoggedIn()
        {
            if (!IsLoggedIn())
            {
                throw new NotLoggedInTwitchAuthException();
            }
        }

        public void SetAuthTokens(string accessToken, string refreshToken, bool allowSetExtendedKrakenData = true)
        {
            // The refresh token is checked first, so when both tokens are empty the refresh-token
            // exception wins; a missing access token alone is treated as retryable.
            if (string.IsNullOrEmpty(refreshToken)){
                Log.Error("Empty refresh token passed to SetAuthTokens()");
                throw new RefreshTokenInvalidTwitchAuthException();
            }
            if (string.IsNullOrEmpty(accessToken)) {
                Log.Error("Empty access token passed to SetAuthTokens()");
                throw new RetryableTwitchAuthException();
            }
            LocalTwitchUser user;

            // The deadline is set in UTC before any storage write; for example, a clock reading of
            // 10:00 UTC with the default 230 minutes gives 13:50 UTC.
            _nextRefresh = _clock.Now().AddMinutes(LOGIN_TIMEOUT_MINUTES).ToUniversalTime();
            user = _twitchUserStorage.User ?? new LocalTwitchUser();
            user.RefreshToken = refreshToken;
            user.AccessToken = accessToken;
            // The profile lookup runs only when it is allowed and at least one of the four profile
            // fields is missing; otherwise the stored profile is kept.
            if (allowSetExtendedKrakenData && (user.Tuid == null || user.Username == null || user.DisplayName == null || user.Logo == null))
            {
                // The user with the new tokens is stored before the Kraken call, which receives
                // this plugin as its token source.
                _twitchUserStorage.User = user;
                KrakenUser krakenUser = _krakenClient.GetUserForOauth(this).Result;
                if (krakenUser == null)
                {
                    // We were not able to get information from Kraken.
                    Log.Error("[TLG] Couldn't get login info from Kraken (will have null info)");
                }
                // Re-reads the stored user instead of keeping the local one; if Kraken returned
                // null, all four profile fields become null.
                user = _twitchUserStorage.User;
                user.Tuid = krakenUser != null ? krakenUser._id : null;
                user.Username = krakenUser != null ? krakenUser.name : null;
                user.DisplayName = krakenUser != null ? krakenUser.display_name : null;
                user.Logo = krakenUser != null ? krakenUser.logo : null;
            }
            _twitchUserStorage.User = user;
        }

        public void EnsureLoggedInAndTokenValid(bool allowSetExtendedKrakenData = true)
        {
            EnsureLoggedIn();
            string refreshToken = tryGetRefreshToken();

            if (!IsAccessTokenExpired())
            {
                // Access token not yet expired, no need refresh
                return;
            }

            Log.Information("[TLG] Scheduled OAuth token refresh");
            // A null response passes two null tokens, so SetAuthTokens throws
            // RefreshTokenInvalidTwitchAuthException.
            RefreshResponse resp = _identity.Refresh(refreshToken).Result;
            SetAuthTokens(resp?.access_token, resp?.refresh_token, allowSetExtendedKrakenData);
        }

        public bool IsAccessTokenExpired()
        {
            // The comparison is strict, so a deadline equal to the current instant still counts as
            // valid.
            return _nextRefresh < _clock.Now().ToUniversalTime();
        }

        public void ResetRefreshTimer()
        {
            Log.Information("[TLG] Refresh timer reset");
            // Sets the deadline to now, so the token counts as expired once the clock moves past
            // this instant.
            _nextRefresh = _clock.Now().ToUniversalTime();
        }

        public bool IsLoggedIn()
        {
            return _twitchUserStorage.HasValidUser();
        }
        public string GetAccessToken()
        {
            // May throw NotLoggedInTwitchAuthException, or refresh the tokens before the stored
            // value is read.
            EnsureLoggedInAndTokenValid();
            return GetAccessTokenWithoutValidation();
        }

        public string GetAccessTokenWithoutValidation()
        {
            return _twitchUserStorage.User?.AccessToken;
        }
        
        public string GetRefreshToken()
        {
            EnsureLoggedInAndTokenValid();
            return GetRefreshTokenWithoutValidation();
        }

        public string GetRefreshTokenWithoutValidation()
        {
            return _twitchUserStorage.User?.RefreshToken;
        }

        public string GetLogo()
        {
            return _twitchUserStorage.User?.Logo;
        }

        public string GetUsername()
        {
            return _twitchUserStorage.User?.Username;
        }

        public string GetTuid()
        {
            return _twitchUserStorage.User?.Tuid;
        }

        public string GetDisplayName()
        {
            return _twitchUserStorage.User?.DisplayName;
        }
        public virtual void InvalidateLogin() {
            // Storage is cleared before the logout message goes out, so subscribers already find
            // no user.
            _twitchUserStorage.Remove();
            _hub.Publish(new TwitchUserLogoutMessage(this));
        }

        private string tryGetRefreshToken()
        {
            return _twitchUserStorage.User?.RefreshToken;
        }
    }
}
