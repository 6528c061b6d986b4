/*
 * Base of the request handlers: the configuration, the check of the credentials a request carries,
 * and the time format of the replies.
 */
using System;
using System.Threading.Tasks;

using Fuel.Messaging;

using FuelPump.Providers.Credentials;
using FuelPump.Services.Config;

using log4net;

namespace FuelPump.Handlers
{
    public abstract class AbstractHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AbstractHandler));
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        protected ConfigHandler configHandler;

        protected AbstractHandler(ConfigHandler configHandler)
        {
            this.configHandler = configHandler;
        }

        /// <summary>
        /// The request's one Twitch credential, or null when it carries none, several, a malformed
        /// one or one of another type.
        /// </summary>
        protected Task<BearerCredentials> IsValidTwitchCredentials(CredentialsCache credentials)
        {
            BearerCredentials result = null;
            try
            {
                if (credentials != null)
                    result = HandlerCredentialsHelper.ExtractSingleCredentials(credentials) as TwitchCredentials;
            }
            catch (UnsupportedCredentialsException e)
            {
                LOG.Warn("Refused credentials: " + e.Message);
            }
            return Task.FromResult(result);
        }

        /// <summary>Milliseconds since 1970.</summary>
        protected ulong ToEpochTime(DateTime time)
        {
            return (ulong)(time.ToUniversalTime() - EPOCH).TotalMilliseconds;
        }
    }
}
