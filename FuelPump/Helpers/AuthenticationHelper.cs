/*
 * Gets the store credentials a purchase page needs for a game's bearer identity. Credentials kept
 * for the identity are used while they last; otherwise the sign-in service trades the bearer token
 * for store tokens, which are then kept. The store tokens are traded in turn for the cookies that
 * sign the overlay's pages in.
 */
using System;
using System.Threading.Tasks;

using Amazon.Auth.Map;
using Amazon.Auth.Map.Services.Panda;

using FuelPump.Overlay;
using FuelPump.Providers.Credentials;

using log4net;

namespace FuelPump.Helpers
{
    public class AuthenticationHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AuthenticationHelper));

        /// <summary>The sign-in service refused the bearer token.</summary>
        public class TwitchAuthenticationFailedException : Exception
        {
            public TwitchAuthenticationFailedException(string message) : base(message) { }
        }

        /// <summary>The store refused the store credentials.</summary>
        public class AmazonAuthenticationFailedException : Exception
        {
            public AmazonAuthenticationFailedException(string message) : base(message) { }
        }

        /// <summary>The bearer's account is linked to no store account.</summary>
        public class UnlinkedAccountsException : Exception { }

        /// <summary>The user cancelled linking the accounts.</summary>
        public class CblCancelledException : Exception { }

        /// <summary>The sign-in service's error name for an account linked to no store account.</summary>
        private const string ACCOUNT_NOT_LINKED = "AccountNotLinked";

        private readonly PandaService m_panda;
        private readonly AbstractCredentialsProvider m_credentialsProvider;

        public AuthenticationHelper(PandaService panda, AbstractCredentialsProvider credentialsProvider)
        {
            m_panda = panda;
            m_credentialsProvider = credentialsProvider;
        }

        public async Task<AmazonCredentials> GetAmazonCredentials(CefInstance instance, BearerCredentials identifyingCredentials)
        {
            try
            {
                return m_credentialsProvider.GetCredentials(identifyingCredentials).AmazonCredentials;
            }
            catch (CredentialsNotFoundException)
            {
                LOG.Info("No stored store credentials, signing in");
            }

            PandaTokens tokens;
            try
            {
                tokens = await m_panda.ExchangeToken(identifyingCredentials.Token);
            }
            catch (PandaException e) when (e.Error == ACCOUNT_NOT_LINKED)
            {
                throw new UnlinkedAccountsException();
            }
            catch (PandaException e)
            {
                throw new TwitchAuthenticationFailedException(e.Error);
            }

            var credentials = new AmazonCredentials { AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken };
            m_credentialsProvider.SetCredentials(identifyingCredentials, new Credentials(credentials));
            return credentials;
        }

        public async Task InjectAmazonCookies(CefInstance instance, AmazonCredentials amazonCredentials)
        {
            try
            {
                foreach (var cookie in await m_panda.GetCookies(amazonCredentials.AccessToken))
                    instance.AddCookie(cookie);
            }
            catch (PandaException e)
            {
                throw new AmazonAuthenticationFailedException(e.Error);
            }
        }

        public void ClearCredentialsCache(BearerCredentials identifyingCredentials)
        {
            m_credentialsProvider.RemoveCredentials(identifyingCredentials);
        }

        /// <summary>
        /// True when the store still takes the credentials; otherwise they are forgotten and the
        /// answer is false.
        /// </summary>
        public async Task<bool> ClearCredentialsCacheIfCredentialsAreBad(BearerCredentials identifyingCredentials, AmazonCredentials amazonCredentials)
        {
            try
            {
                await m_panda.GetCookies(amazonCredentials.AccessToken);
                return true;
            }
            catch (PandaException)
            {
                ClearCredentialsCache(identifyingCredentials);
                return false;
            }
        }
    }
}
