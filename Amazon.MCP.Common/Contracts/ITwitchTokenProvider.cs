namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Hands a service client the signed-in user's access token.</summary>
    public interface ITwitchTokenProvider
    {
        string GetAccessToken();

        /// <summary>Told when a service refused the token, so that the next one is renewed.</summary>
        void HandleAccessTokenFailure(bool setExtendedKrakenData = true);
    }
}
