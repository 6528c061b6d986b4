/*
 * Declares storage for the signed-in LocalTwitchUser and for one TwitchCredentialSet per game
 * client id.
 */
namespace Amazon.MCP.Common.Contracts
{
    public interface ITwitchUserStoragePlugin
    {
        LocalTwitchUser User { get; set; }
        bool HasValidUser();
        void Remove();
        TwitchCredentialSet GetTwitchCredentialSet(string clientId);
        void SetTwitchCredentialSet(string clientId, TwitchCredentialSet credentials);
    }
}
