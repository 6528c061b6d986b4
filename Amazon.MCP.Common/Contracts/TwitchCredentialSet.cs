using System;
using System.Collections.Generic;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>
    /// The game token that the launcher hands a game's client id, read back by FuelPump.
    /// </summary>
    public class TwitchCredentialSet
    {
        public string AccessToken { get; set; }
        public DateTime Created { get; set; }
        public int Pid { get; set; }
        public string Entitlement { get; set; }
        public IEnumerable<string> Scopes { get; set; }
    }
}
