using System.Collections.Generic;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The signed-in user's tokens: kept, renewed when due, and traded for game tokens.</summary>
    public interface ITwitchLoginPlugin : ITwitchTokenProvider
    {
        bool IsLoggedIn();
        bool IsAccessTokenExpired();
        void SetAuthTokens(string accessToken, string refreshToken, bool allowSetExtendedKrakenData = true);
        void InvalidateLogin();
        string GetDisplayName();
        string GetGameToken(string clientid, IEnumerable<string> scopes);
    }
}
