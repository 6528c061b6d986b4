/*
 * Tests TwitchUserStoragePlugin over a RegistryStorage: a user round trip and its validity, named
 * credential sets with their creation time, number and scopes, a stored time format that keeps the
 * minutes of its offset, and a user without a refresh token being dropped. The constructor and
 * Dispose both remove the stored user, so each test starts and ends with none.
 */
using System;
using System.Globalization;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchUserStorage;
using Xunit;

namespace Tests.Storage
{
    public class TwitchUserStorageTests : IDisposable
    {
        private readonly RegistryStorage _registry = new RegistryStorage();
        private readonly TwitchUserStoragePlugin _storage;

        public TwitchUserStorageTests()
        {
            _storage = new TwitchUserStoragePlugin(_registry);
            _storage.Remove();
        }

        public void Dispose() => _storage.Remove();

        [Fact]
        public void UserAndCredentialSetRoundTrip()
        {
            // Assigning User stores every field; with a refresh token present the user counts as
            // valid.
            _storage.User = new LocalTwitchUser { AccessToken = "at", RefreshToken = "rt", Tuid = "1", Username = "u", DisplayName = "U", Logo = "l" };
            Assert.True(_storage.HasValidUser());
            Assert.Equal("rt", _storage.User.RefreshToken);
            Assert.Equal("U", _storage.User.DisplayName);

            // DateTime equality compares ticks only, so the round trip must keep the exact local
            // time to the tick, while Kind is not part of the check.
            var created = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Local);
            _storage.SetTwitchCredentialSet("game", new TwitchCredentialSet
            {
                AccessToken = "gt", Created = created, Pid = 42, Entitlement = "ent", Scopes = new[] { "a", "b" }
            });
            // Credential sets are kept under a name; a name never set, such as "other", reads as
            // null.
            var set = _storage.GetTwitchCredentialSet("game");
            Assert.Equal("gt", set.AccessToken);
            Assert.Equal(created, set.Created);
            Assert.Equal(42, set.Pid);
            Assert.Equal(new[] { "a", "b" }, set.Scopes);
            Assert.Null(_storage.GetTwitchCredentialSet("other"));
        }

        [Fact]
        public void StoredTimeKeepsTheMinutesOfItsOffset()
        {
            _storage.SetTwitchCredentialSet("game", new TwitchCredentialSet { AccessToken = "gt", Created = DateTime.Now, Scopes = new string[0] });
            // The raw text is read under the set's name, a dot and KEY_DATE; ParseExact throws,
            // failing the test, unless it ends in a full offset such as +05:30, which "zzz" stands
            // for.
            var stored = _registry.Get(TwitchUserStoragePlugin.STORAGE_CONTEXT, "game." + TwitchUserStoragePlugin.KEY_DATE);
            // "+05:30" must survive, not just "+05".
            DateTimeOffset.ParseExact(stored, "yyyy/MM/dd HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void UserWithoutRefreshTokenIsNotValid()
        {
            // A user with no refresh token is not valid, and reading User then gives null.
            _storage.User = new LocalTwitchUser { AccessToken = "at" };
            Assert.False(_storage.HasValidUser());
            Assert.Null(_storage.User);
            // Remove on a store with no valid user leaves it still without one.
            _storage.Remove();
            Assert.False(_storage.HasValidUser());
        }
    }
}
