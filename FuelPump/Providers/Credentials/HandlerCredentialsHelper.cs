/*
 * Turns the credentials carried in a message's CredentialsCache into one validated
 * BearerCredentials object. ExtractSingleCredentials runs its checks in a fixed order: count,
 * type, identifier, then token. The first check that fails throws UnsupportedCredentialsException.
 * ConstructCredentials then chooses the concrete class by type.
 */
namespace FuelPump.Providers.Credentials
{
    using System.Text.RegularExpressions;
    using Fuel.Messaging;

    public class UnsupportedCredentialsException : System.Exception
    {
        public UnsupportedCredentialsException(string message) : base(message) { }
    }

    public class HandlerCredentialsHelper
    {
        // https://tools.ietf.org/html/rfc7230#section-3.2.6
        private static readonly Regex HTTP_TOKEN_REGEX = new Regex(@"\A[!#$%&'*+\-.^_`|~0-9A-Za-z]+\z");
        /// <summary>
        /// Accepts one or more visible ASCII characters (0x21 to 0x7E), spaces or tabs, with the
        /// whole string anchored.
        /// </summary>
        private static readonly Regex HTTP_VALUE_REGEX = new Regex(@"\A[\x21-\x7E \t]+\z");

        public static BearerCredentials ExtractSingleCredentials(CredentialsCache cache)
        {
            // More than one credential is refused. Zero returns null, so callers must treat null
            // as "no credentials" rather than as an error.
            if (cache.CredentialsLength > 1)
            {
                throw new UnsupportedCredentialsException("only one bearer credential is currently supported");
            }
            else if (cache.CredentialsLength == 0)
            {
                return null;
            }

            var cred = cache.GetCredentials(0);

            if (string.IsNullOrWhiteSpace(cred.Type))
            {
                throw new UnsupportedCredentialsException("Missing credential type");
            }

            // The length limit is checked before the regex, so an over-long type fails with this
            // message even if its characters are valid.
            if (cred.Type.Length > 100)
            {
                throw new UnsupportedCredentialsException("Credential type is too long");
            }

            // For example, "Bearer" passes, but "Bear er" fails because a space is not a token
            // character.
            if (!HTTP_TOKEN_REGEX.IsMatch(cred.Type))
            {
                throw new UnsupportedCredentialsException("Invalid credential type");
            }

            // The identifier only has to be non-blank; no character rule applies to it.
            if (string.IsNullOrWhiteSpace(cred.Identifier))
            {
                throw new UnsupportedCredentialsException("Missing credential identifier");
            }

            if (string.IsNullOrWhiteSpace(cred.Token))
            {
                throw new UnsupportedCredentialsException("Missing credential token");
            }

            // The blank check above runs first, so a token made only of spaces or tabs is rejected
            // even though this pattern allows those characters.
            if (!HTTP_VALUE_REGEX.IsMatch(cred.Token))
            {
                throw new UnsupportedCredentialsException("Invalid credential token");
            }

            return ConstructCredentials(cred.Type, cred.Identifier, cred.Token);
        }

        private static BearerCredentials ConstructCredentials(string type, string identifier, string token)
        {
            // A case-sensitive exact match on the type selects TwitchCredentials; every other type
            // becomes plain BearerCredentials.
            if (TwitchCredentials.TYPE.Equals(type))
            {
                return new TwitchCredentials(identifier, token);
            }

            return new BearerCredentials(type, identifier, token);
        }
    }
}
