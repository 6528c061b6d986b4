/*
 * Reads, writes and deletes the stored credentials of one bearer identity, each identity in its
 * own registry-backed slot. Every operation first points the static
 * RegisteryTokenProvider.RefreshTokenDatastoreKey at the hash of the identity's Type and
 * Identifier, then calls the token provider, and both steps run inside one lock. GetCredentials
 * loads the slot, checks the contents against the identity and times the lookup. SetCredentials
 * and RemoveCredentials validate the identity first and report any storage failure as
 * CredentialStorageException.
 */
namespace FuelPump.Providers.Credentials
{
    using log4net;
    using System;
    using System.Collections.Generic;

    using Amazon.Auth.Map.Windows;
    using FuelPump.Metrics;
    using AmazonRefreshToken = Amazon.Auth.Map.AmazonRefreshToken;
    using ITokenProvider = Amazon.Auth.Map.ITokenProvider;
    using RegisteryTokenProvider = Amazon.Auth.Map.Windows.RegisteryTokenProvider;
    
    public class RegistryCredentialsProvider : AbstractCredentialsProvider
    {

        private static readonly ILog LOG = LogManager.GetLogger(typeof(RegistryCredentialsProvider));
        private static readonly object DATASTORE_KEY_LOCK = new object();
        /// <summary>
        /// Source of the metric scope that each GetCredentials call creates for its lookup timer
        /// and miss counter.
        /// </summary>
        private MetricEventFactory m_metrics;

        public RegistryCredentialsProvider(MetricEventFactory metrics)
        {
            m_metrics = metrics;
        }

        protected override string GetStorageLocationForIdentifyingCredentials(BearerCredentials identifyingCredentials)
        {
            // The slot depends only on the text of Type followed by Identifier, so the same pair
            // always maps to the same slot.
            return HashHelper.ToHashString(identifyingCredentials.Type + identifyingCredentials.Identifier);
        }

        protected override ITokenProvider GetTokenProvider(AppInfo appInfo)
        {
            // A fresh provider is returned on every call, and it works on whatever static
            // datastore key is current. Callers must therefore set the key just before using it,
            // as the methods below do inside their lock.
            return new RegisteryTokenProvider();
        }

        public override Credentials GetCredentials(BearerCredentials identifyingCredentials)
        {
            // Note: identifying credentials are nullable
            if (identifyingCredentials == null)
            {
                // Only a null identity is rejected here. Blank Type or Identifier values go on to
                // the lookup, unlike in SetCredentials and RemoveCredentials.
                throw new CredentialsNotFoundException("cannot look up credentials for null/whitespace identifier");
            }

            using (var scope = m_metrics.Create())
            {
                // The timer covers loading, verification and building the result, so a failed
                // lookup is timed as well.
                using (scope.MetricEvent.StartTimer("CredentialsLookup"))
                {
                    try
                    {
                        LOG.Info($"getting all credentials; identifer name: [{identifyingCredentials.Type}]");

                        // We don't want to accidentally grab the wrong credentials... so take a lock here.
                        CredStoreContents contents;
                        // The key assignment and the load are done together, because the load
                        // reads from whatever slot the static key names at that moment.
                        lock (DATASTORE_KEY_LOCK)
                        {
                            RegisteryTokenProvider.RefreshTokenDatastoreKey =
                                GetStorageLocationForIdentifyingCredentials(identifyingCredentials);
                            contents = LoadCredsContents(GetAppInfo());
                        }

                        // Verification runs outside the lock on the contents already loaded, and
                        // any exception it throws lands in the catch below.
                        VerifyContents(contents, identifyingCredentials);

                        return new Credentials(contents.AmazonCredentials);
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the lookup counts as a miss, whether from hashing,
                        // loading or verification. The bare throw then passes the original
                        // exception on unchanged.
                        scope.MetricEvent.SetCounter("CredentialsLookupMiss", 1);
                        throw;
                    }
                }
            }
        }

        public override void SetCredentials(BearerCredentials identifyingCredentials, Credentials credentials)
        {
            // Note identifyingCredentials is nullable
            if (identifyingCredentials == null
                || string.IsNullOrWhiteSpace(identifyingCredentials.Type)
                || string.IsNullOrWhiteSpace(identifyingCredentials.Identifier))
            {
                // Storing needs a non-blank Type and a non-blank Identifier, because together they
                // pick the registry slot.
                throw new InvalidCredentialsException("credentials identifier must be a valid string");
            }

            // By this point, identifyingCredentials is guaranteed to be valid (if we're authorizing)
            if (credentials == null)
            {
                throw new InvalidCredentialsException("no credentials provided");
            }

            try
            {
                // The identity and the credentials are serialized together into the refresh-token
                // payload, so a later load can be checked against the identity.
                var contents = GetSerializedContents(identifyingCredentials, credentials);
                var refreshToken = new AmazonRefreshToken(contents);

                // There's a case that we may be looking up multiple identities at the same time
                // there's some risk for a file-based lookup to grab the wrong creds, so
                // prevent that here
                lock (DATASTORE_KEY_LOCK)
                {
                    RegisteryTokenProvider.RefreshTokenDatastoreKey =
                                GetStorageLocationForIdentifyingCredentials(identifyingCredentials);
                    // The provider is created after the key is set, so the token is written to
                    // this identity's slot.
                    GetTokenProvider(GetAppInfo()).SetRefreshToken(refreshToken);
                }
            }
            catch (Exception ex)
            {
                var message = "failed to store credentials";
                LOG.Error(message, ex);
                // Every failure is reported as this exception, serialization errors included. The
                // cause appears only in the log entry above, because it is not attached as an
                // inner exception.
                throw new CredentialStorageException(message);
            }
        }

        /// <summary>
        /// Removes credentials from the registry
        /// </summary>
        public override void RemoveCredentials(BearerCredentials identifyingCredentials)
        {
            // note identifyingCredentials is nullable
               if (identifyingCredentials == null 
                || string.IsNullOrWhiteSpace(identifyingCredentials.Type) 
                || string.IsNullOrWhiteSpace(identifyingCredentials.Identifier))
            {
                // The same identity rules as SetCredentials apply, so a blank Type or Identifier
                // never selects a slot to delete.
                throw new InvalidCredentialsException("credentials identifier must be a valid string");
            }

            try
            {
                // There's a case that we may be looking up multiple identities at the same time
                // there's some risk for a file-based lookup to grab the wrong creds, so
                // prevent that here
                lock (DATASTORE_KEY_LOCK)
                {
                    RegisteryTokenProvider.RefreshTokenDatastoreKey =
                                GetStorageLocationForIdentifyingCredentials(identifyingCredentials);
                    // Only the stored tokens in this identity's slot are removed.
                    GetTokenProvider(GetAppInfo()).RemoveStoredTokens();
                }
                
            }
            catch (Exception ex)
            {
                var message = "failed to remove credentials";
                LOG.Error(message, ex);
                throw new CredentialStorageException(message);
            }
        }

    }
}
