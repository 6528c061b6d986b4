/*
 * Exercises TwitchLoginPlugin over SignInFixture. The first test sets tokens, reads the profile
 * and a game token, moves the clock to force a renewal, then logs out. The second refuses null
 * tokens with different exceptions, and the third parses a login response.
 */
using System.Collections.Generic;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Plugin.TwitchLogin;
using Xunit;

namespace Tests.SignIn
{
    public class TwitchLoginTests : SignInFixture
    {
        [Fact]
        public void TokensProfileRenewalGameTokenAndLogout()
        {
            // Setting tokens is enough to be logged in; the display name and tuid asserted next
            // are the values the server returns for this account.
            Login.SetAuthTokens("access-1", "refresh-1");
            Assert.True(Login.IsLoggedIn());
            Assert.Equal("Stand-in Player", Login.GetDisplayName());
            Assert.Equal("1000001", Login.GetTuid());
            Assert.Equal("access-1", Login.GetAccessToken());
            Assert.StartsWith("game-", Login.GetGameToken("game-client", new[] { "scope" }));

            // 230 minutes on, the access token is renewed with the refresh token.
            Clock.Time = Clock.Time.AddMinutes(231);
            // The clock is 231 minutes on, one past the 230 of the comment above, so the token
            // counts as expired.
            Assert.True(Login.IsAccessTokenExpired());
            // Reading the token after expiry renews it: both the access token and the stored
            // refresh token change.
            var renewed = Login.GetAccessToken();
            Assert.StartsWith("access-", renewed);
            Assert.NotEqual("access-1", renewed);
            Assert.NotEqual("refresh-1", UserStorage.User.RefreshToken);

            var logouts = new List<TwitchUserLogoutMessage>();
            Hub.Subscribe<TwitchUserLogoutMessage>(logouts.Add);
            // Logging out publishes exactly one logout message through the hub, after which
            // reading the token throws.
            Login.InvalidateLogin();
            Assert.False(Login.IsLoggedIn());
            Assert.Single(logouts);
            Assert.Throws<NotLoggedInTwitchAuthException>(() => Login.GetAccessToken());
        }

        [Fact]
        public void EmptyTokensAreRefused()
        {
            // A missing refresh token and a missing access token are refused with different
            // exceptions, and neither call leaves a user logged in.
            Assert.Throws<RefreshTokenInvalidTwitchAuthException>(() => Login.SetAuthTokens("access", null));
            Assert.Throws<RetryableTwitchAuthException>(() => Login.SetAuthTokens(null, "refresh"));
            Assert.False(Login.IsLoggedIn());
        }

        [Fact]
        public void LoginResponseIsParsed()
        {
            // scope is read as an array of strings, not as one string.
            var response = new LoginResponseParser().Parse("{\"access_token\":\"a\",\"refresh_token\":\"r\",\"scope\":[\"s1\",\"s2\"]}");
            Assert.Equal("a", response.access_token);
            Assert.Equal("r", response.refresh_token);
            Assert.Equal(new[] { "s1", "s2" }, response.scope);
        }
    }
}
