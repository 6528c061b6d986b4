/*
 * Stores one signed-in user and any number of per-client credential sets as string entries under
 * the single STORAGE_CONTEXT, passing every read and write to the injected ISecureStoragePlugin.
 * User fields are read key by key through get and written through put. A user counts as usable
 * only when both its access and refresh tokens are non-empty. Credential sets use keys prefixed
 * with the client id and a dot, so they share the context with the user entries but not their key
 * names.
 */
#region

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Amazon.MCP.Common.Contracts;
using Serilog;

#endregion

namespace Amazon.MCP.Plugin.TwitchUserStorage
{
    public class TwitchUserStoragePlugin : ITwitchUserStoragePlugin
    {

        private readonly ISecureStoragePlugin _secureStoragePlugin;

     

        public const string KEY_DATE = "date";

        public const string KEY_DISPLAY_NAME = "display_name";

        public const string KEY_LOGO = "logo";

        public const string KEY_PID = "pid";

        public const string KEY_OAUTH = "oauth";

        public const string KEY_REFRESH = "refresh";

        public const string KEY_TUID = "tuid";

        public const string KEY_USERNAME = "username";

        public const string KEY_ENTITLEMENT = "entitlement";

        public const string KEY_SCOPES = "scopes";

        public const string STORAGE_CONTEXT = "MCP.Plugin.TwitchLogin";

        /// <summary>
        /// Seven fraction digits and the full hours-and-minutes offset. SetTwitchCredentialSet writes Created in
        /// local time with this pattern, and GetTwitchCredentialSet parses it back with ParseExact,
        /// so both sides must keep exactly this pattern.
        /// </summary>
        public const string FORMAT= "yyyy/MM/dd HH:mm:ss.fffffffzzz";


        public TwitchUserStoragePlugin(ISecureStoragePlugin secureStoragePlugin)
        {
            _secureStoragePlugin = secureStoragePlugin;
        }

        /// <summary>
        /// Checks the access token first, then the refresh token, and reports only the first one
        /// that is missing. Tuid, names and logo may be null or empty.
        /// </summary>
        private bool validateUser(LocalTwitchUser user, out string firstError)
        {
            firstError = "";
            if (string.IsNullOrEmpty(user.AccessToken))
            {
                firstError = "AccessToken token is null or empty";
                return false;
            }
            if (string.IsNullOrEmpty(user.RefreshToken))
            {
                firstError = "RefreshToken token is null or empty";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any exception from storage or validation yields false instead of propagating.
        /// </summary>
        public bool HasValidUser()
        {
            try
            {
                string error;
                return tryGetUser(out error) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads all six user keys first, then returns null with error set if validation fails; a
        /// non-null result always has both tokens.
        /// </summary>
        private LocalTwitchUser tryGetUser(out string error)
        {
            var user = new LocalTwitchUser
            {
                AccessToken = get(KEY_OAUTH),
                RefreshToken = get(KEY_REFRESH),
                Tuid = get(KEY_TUID),
                Username = get(KEY_USERNAME),
                DisplayName = get(KEY_DISPLAY_NAME),
                Logo = get(KEY_LOGO)
            };

            if (!validateUser(user, out error))
            {
                return null;
            }

            return user;
        }

        public LocalTwitchUser User
        {
            get
            {
                // Cryptographic and other failures are logged and turned into a null user, so
                // callers only ever see a user or null.
                try
                {
                    string error;
                    var user = tryGetUser(out error);

                    if (user == null)
                    {
                        return null;
                    }

                    var valid = validateUser(user, out error);

                    if (!valid || !string.IsNullOrEmpty(error))
                    {
                        if (!string.IsNullOrEmpty(error))
                        {
                            Log.Error($"Invalid user: error:'{error}'");
                        }
                        return null;
                    }
                    return user;
                }
                catch (CryptographicException ex)
                {
                    Log.Error(ex, "Crypto error retrieving user info");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error retrieving user info");
                }

                return null;
            }
            // Each field is written in turn, nulls included. A null value throws before anything
            // is written. A failure partway through leaves the earlier keys already updated.
            set
            {
                put(KEY_OAUTH, value.AccessToken);
                put(KEY_REFRESH, value.RefreshToken);
                put(KEY_TUID, value.Tuid);
                put(KEY_USERNAME, value.Username);
                put(KEY_DISPLAY_NAME, value.DisplayName);
                put(KEY_LOGO, value.Logo);
            }
        }



        private string get(string key)
        {
            return _secureStoragePlugin.Get(STORAGE_CONTEXT, key);
        }

        private void put(string key, string value)
        {
            _secureStoragePlugin.Put(STORAGE_CONTEXT, key, value);
        }

        public virtual void Remove()
        {
            _secureStoragePlugin.Remove(STORAGE_CONTEXT, null);
        }

        /// <summary>
        /// Returns null only when no access token is stored for this client. Otherwise the date,
        /// pid and scopes entries must exist and parse, or ParseExact, int.Parse or Split throws.
        /// </summary>
        public TwitchCredentialSet GetTwitchCredentialSet(string clientId)
        {
            if (get(key(clientId,KEY_OAUTH))==null)
            {
                return null;
            }
            return new TwitchCredentialSet
            {
                AccessToken = get(key(clientId, KEY_OAUTH)),
                Created = DateTime.ParseExact(get(key(clientId, KEY_DATE)), FORMAT, null),
                Pid = int.Parse(get(key(clientId, KEY_PID))),
                Entitlement= get(key(clientId, KEY_ENTITLEMENT)),
                Scopes = StringToScopes(get(key(clientId, KEY_SCOPES)))
            };
        }

        /// <summary>
        /// Scopes must not be null, since string.Join throws on null. For example, scopes "a" and
        /// "b" are stored as "a,b".
        /// </summary>
        public void  SetTwitchCredentialSet(string clientId, TwitchCredentialSet credentials)
        {
            put(key(clientId, KEY_OAUTH),credentials.AccessToken);
            put(key(clientId, KEY_DATE),credentials.Created.ToLocalTime().ToString(FORMAT));
            put(key(clientId, KEY_PID),credentials.Pid.ToString());
            put(key(clientId, KEY_ENTITLEMENT), credentials.Entitlement);
            put(key(clientId, KEY_SCOPES),ScopesToString(credentials.Scopes));
        }

        /// <summary>
        /// For example, client "abc" and part "oauth" give "abc.oauth".
        /// </summary>
        private string key(string clientid,string part)
        {
            return $"{clientid}.{part}";
        }

        private string ScopesToString(IEnumerable<string> scopes)
        {
            return string.Join(",", scopes);
        }

        /// <summary>
        /// "a,b" becomes ["a","b"]. An empty stored string becomes a single empty scope, and a
        /// scope that contained a comma comes back split.
        /// </summary>
        private IEnumerable<string> StringToScopes(string strScopes)
        {
            return new List<string>(strScopes.Split(','));
        }
    }
}
