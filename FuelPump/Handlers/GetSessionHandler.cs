/*
 * Serves a game client's session request. It reads the signed-in user and the credential set
 * stored for the request's client id, retrying until the set's Pid matches this process's parent
 * process. It then answers with Failed, AccessDenied or a FlatBuffer session. A credential set
 * older than 230 minutes first gets a new game token from the identity client, and the new token
 * and creation time are written back to storage. The parent PID is read once through WMI and
 * cached. The handler passes itself to the identity client as the token provider, which makes the
 * user's access token available to that call.
 */
using Amazon.MCP.Common.Contracts;
using Clients.Kraken;
using FlatBuffers;
using Fuel.Messaging;
using log4net;
using Amazon.MCP.Plugin.TwitchUserStorage;
using System;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using FuelPump.Services.Config;

namespace FuelPump.Handlers
{
    public class GetSessionHandler : AbstractHandler, ITwitchTokenProvider
    {

        private static readonly ILog LOG = LogManager.GetLogger(typeof(GetSessionHandler));

        private ITwitchUserStoragePlugin _twitchUserStorage;
        private IdentityClient _twitchIdentityClient;

        private readonly IClock _clock;

        /// <summary>
        /// How long an access token counts as fresh. With Created at 10:00, a GetSession at or
        /// after 13:50 renews it, and Refresh waits the same span between its runs.
        /// </summary>
        private static readonly TimeSpan ACCESS_TOKEN_LIFESPAN = TimeSpan.FromMinutes(230);

        /// <summary>
        /// Cached parent PID. The value 0 means it has not been found yet, so a lookup that finds
        /// nothing is tried again on the next read.
        /// </summary>
        private UInt32 parentPid;

        private UInt32 ParentProcessId
        {
            get
            {
                if (parentPid != 0)
                    return parentPid;

                // Asks WMI for the Win32_Process row of this process to learn which process
                // started it.
                var current = Process.GetCurrentProcess().Id;
                String query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", current);
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", query))
                using (var results = search.Get())
                using (var enumerator = results.GetEnumerator())
                {
                    // If no row is found, the property returns 0 and the cache stays empty.
                    if (enumerator == null || !enumerator.MoveNext())
                        return 0;

                    var mgmtObject = enumerator.Current;
                    parentPid = (UInt32)mgmtObject["ParentProcessId"];

                    return parentPid;
                }
            }
        }

        private DateTime nextRefresh = DateTime.MinValue;
        public GetSessionHandler(ConfigHandler configHandler, ITwitchUserStoragePlugin twitchUserStorage, IdentityClient twitchIdentityClient, IClock clock) : base(configHandler)
        {
            _twitchUserStorage = twitchUserStorage;
            _twitchIdentityClient = twitchIdentityClient;
            _clock = clock;
        }

        public async Task<MessageFactory<GetSessionResponse>> GetSession( MessageContext context, GetSessionRequest message)
        {
            // The user is read once, before the retry loop, so the response uses the user as it
            // was when the request arrived.
            var twitchUser = _twitchUserStorage.User;

            TwitchCredentialSet twitchCreds = null;

            // Sometimes Twitch does not update the token in time for our for GetSession request. 
            // In this case we will retry several times before giving up, after 250 ms a query for 
            // the new token given the latest pid works. 
            for (var i = 0; i < 20 && (twitchCreds == null || !VerifyPid(twitchCreds)); i++)
            {
                // Each pass reads storage again, because the entry for this client id may be
                // replaced by one that carries the new Pid. There are at most 20 passes of 250 ms,
                // about 5 seconds, before the checks below decide.
                twitchCreds = _twitchUserStorage.GetTwitchCredentialSet(message.ClientId);
                await Task.Delay(250);
            }


            // A missing user, or no stored set for the client id, gives Failed. A set that exists
            // but never matched the Pid falls through to AccessDenied.
            if (twitchUser == null || twitchCreds == null)
            {
                LOG.DebugFormat("No session found for twitch user and client id {0}", message.ClientId);

                return new MessageFactory<GetSessionResponse>(
                    builder => GetSessionResponse.CreateGetSessionResponse(builder,
                        default(Offset<TwitchUser>),
                        default(StringOffset),
                        GetSessionResponseStatus.Failed)
                );
            }

            if (!VerifyPid(twitchCreds))
            {
                LOG.ErrorFormat("Access denied for PID {0} expected {1}", ParentProcessId, twitchCreds.Pid);
                return new MessageFactory<GetSessionResponse>(
                    builder => GetSessionResponse.CreateGetSessionResponse(builder,
                        default(Offset<TwitchUser>),
                        default(StringOffset),
                        GetSessionResponseStatus.AccessDenied)
                );
            }


            // Created is kept in local time, so it is compared with the clock's current time
            // converted to local.
            if (twitchCreds.Created.Add(ACCESS_TOKEN_LIFESPAN) <= _clock.Now().ToLocalTime())
            {
                TokenResponse tokenResponse;
                try
                {
                    // Passing this gives the identity client the GetAccessToken and
                    // HandleAccessTokenFailure members while it exchanges for a game token with the
                    // stored scopes.
                    tokenResponse = await _twitchIdentityClient.FetchGameToken(message.ClientId, this, twitchCreds.Scopes);
                }
                catch (Exception e)
                {
                    // Any exchange error ends with Failed and leaves the stored credentials
                    // unchanged.
                    LOG.Error($"Failed to exchange token.", e);
                    return new MessageFactory<GetSessionResponse>(
                        builder => GetSessionResponse.CreateGetSessionResponse(builder,
                            default(Offset<TwitchUser>),
                            default(StringOffset),
                            GetSessionResponseStatus.Failed)
                    );
                }

                twitchCreds.AccessToken = tokenResponse.token;
                twitchCreds.Created = _clock.Now().ToLocalTime();
                // Saving the set restarts its 230-minute window for later requests from this
                // client.
                _twitchUserStorage.SetTwitchCredentialSet(message.ClientId, twitchCreds);
            }

            ulong accessTokenCreationTimestamp = ToEpochTime(twitchCreds.Created);

            // The builder lambda runs later and captures twitchUser and twitchCreds. Each string
            // is created as an argument before CreateTwitchUser or CreateGetSessionResponse starts
            // its table, because FlatBuffers needs nested objects finished first.
            return new MessageFactory<GetSessionResponse>(
                builder =>
                {
                    // A null access token and null user fields are sent as empty strings.
                    var twitchUserOffset = TwitchUser.CreateTwitchUser(builder,
                        builder.CreateString(twitchCreds.AccessToken ?? ""),
                        builder.CreateString(twitchUser.Logo ?? ""),
                        builder.CreateString(twitchUser.Username ?? ""),
                        builder.CreateString(twitchUser.DisplayName ?? ""),
                        builder.CreateString(twitchUser.Tuid ?? ""),
                        accessTokenCreationTimestamp);

                    var entitlementOffset = builder.CreateString(twitchCreds.Entitlement);

                    return GetSessionResponse.CreateGetSessionResponse(builder,
                        twitchUserOffset,
                        entitlementOffset,
                        GetSessionResponseStatus.Success);
                }
            );
        }

        private async void Refresh()
        {
            var refreshToken = _twitchUserStorage.User?.RefreshToken;
            if (refreshToken == null)
                return;

            var now = _clock.Now();
            // nextRefresh moves forward before the await, so calls that arrive while a refresh is
            // in flight see a future time and skip it.
            if (nextRefresh < now)
            {
                nextRefresh = now.Add(ACCESS_TOKEN_LIFESPAN);

                var refreshResult = await _twitchIdentityClient.Refresh(refreshToken);
                SetAuthTokens(refreshResult.access_token, refreshResult.refresh_token);
            }
        }

        private void SetAuthTokens(String access_token, String refresh_token)
        {
            // The edited user is assigned back to User, so storage receives the change through its
            // setter.
            var user = _twitchUserStorage.User;
            user.RefreshToken = refresh_token;
            user.AccessToken = access_token;
            _twitchUserStorage.User = user;
        }

        private bool VerifyPid(TwitchCredentialSet credSet)
        {
            // Credentials count only for the process that started this one: the stored Pid must
            // equal the parent PID.
            if (credSet.Pid != ParentProcessId)
                return false;

            return true;
        }

        // ITwitchTokenProvider 
        public String GetAccessToken()
        {
            // Gives the identity client the signed-in user's access token, read from storage on
            // each call.
            return _twitchUserStorage.User.AccessToken;
        }

        public void HandleAccessTokenFailure(bool setExtendedKrakenData = true)
        {
        }
    }
}
