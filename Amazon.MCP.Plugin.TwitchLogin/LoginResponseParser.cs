/*
 * Turns a JSON token response into a LoginResponse with Json.NET, matching access_token,
 * refresh_token and scope by name.
 */
using Newtonsoft.Json;

namespace Amazon.MCP.Plugin.TwitchLogin
{
    public class LoginResponseParser
    {
        public LoginResponse Parse(string strResponse)
        {
            return JsonConvert.DeserializeObject<LoginResponse>(strResponse);
        }
    }
}
