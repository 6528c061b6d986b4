/*
 * Plain data holders: LoginResponse mirrors the fields of a JSON token response, and LoginResult
 * records how a login attempt ended.
 */
using System.Collections.Generic;

namespace Amazon.MCP.Plugin.TwitchLogin
{
    public class LoginResponse
    {
        public string access_token;
        public string refresh_token;
        public List<string> scope;
    }
    public class LoginResult
    {
        public bool LoginCancelled { get; set; }
        public bool LoginError { get; set; }
        public string LoginResponse { get; set; }
    }
}
