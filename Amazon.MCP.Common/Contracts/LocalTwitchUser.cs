/*
 * Holds the signed-in user's tokens and profile as settable strings; ITwitchUserStoragePlugin
 * keeps one in its User property.
 */
namespace Amazon.MCP.Common.Contracts
{
    public class LocalTwitchUser
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Tuid { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Logo { get; set; }
    }
}
