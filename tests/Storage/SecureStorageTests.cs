/*
 * Tests RegistryStorage: values under a context and key, stored as bytes rather than plain text,
 * removal of one key or a whole context, a wipe of everything, a null value acting as a delete,
 * and null arguments refused. Each test uses a context of its own, so tests never read each
 * other's keys.
 */
using System;
using Amazon.MCP.Plugin.SecureStorage;
using Xunit;

namespace Tests.Storage
{
    public class SecureStorageTests
    {
        /// <summary>
        /// "N" formats the GUID as 32 hex digits with no hyphens; xUnit builds a new instance per
        /// test, so each test gets a new context.
        /// </summary>
        private readonly string _context = "test." + Guid.NewGuid().ToString("N");

        [Fact]
        public void PutGetRemoveAndWipe()
        {
            var storage = new RegistryStorage();
            storage.Put(_context, "token", "s3cret");
            storage.Put(_context, "other", "x");
            Assert.Equal("s3cret", storage.Get(_context, "token"));
            // The value is kept encrypted, not as its text.
            Assert.IsType<byte[]>(storage.ROOT_KEY.OpenSubKey(_context).GetValue("token"));

            storage.Remove(_context, "token");
            Assert.Null(storage.Get(_context, "token"));
            Assert.Equal("x", storage.Get(_context, "other"));

            storage.Wipe();
            // A fresh instance reads from the registry itself, so this proves the wipe reached the
            // stored data.
            Assert.Null(new RegistryStorage().Get(_context, "other"));
            // The same instance keeps working after a wipe.
            storage.Put(_context, "token", "again");
            Assert.Equal("again", new RegistryStorage().Get(_context, "token"));
            // The context written after the wipe is removed, so the test leaves nothing behind.
            storage.Remove(_context);
        }

        [Fact]
        public void NullValueDeletesAndMissingKeysAnswerNull()
        {
            var storage = new RegistryStorage();
            storage.Put(_context, "token", "a");
            // Putting null deletes the value, so it reads back as null, the same as a key never
            // written.
            storage.Put(_context, "token", null);
            Assert.Null(storage.Get(_context, "token"));
            Assert.Null(storage.Get(_context, "never"));
            // Remove of the whole context reports true here.
            Assert.True(storage.Remove(_context));
            // A null context or a null key throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => storage.Get(null, "k"));
            Assert.Throws<ArgumentNullException>(() => storage.Put(_context, null, "v"));
        }
    }
}
