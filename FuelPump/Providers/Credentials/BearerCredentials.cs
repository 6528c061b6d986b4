/*
 * The credentials a game sends with a request: a type, the identity they name, and a bearer token.
 * Twitch credentials carry a game token from a session.
 */
namespace FuelPump.Providers.Credentials
{
    public class BearerCredentials
    {
        public BearerCredentials(string type, string identifier, string token)
        {
            Type = type;
            Identifier = identifier;
            Token = token;
        }

        public string Type { get; }
        public string Identifier { get; }
        public string Token { get; }
    }

    public class TwitchCredentials : BearerCredentials
    {
        public const string TYPE = "twitch";

        public TwitchCredentials(string identifier, string token) : base(TYPE, identifier, token) { }
    }
}
