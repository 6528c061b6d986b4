/*
 * Checks the persistence layer: BaseDatabaseInstance adds, replaces, reads, lists, removes and
 * clears entries of a test type in a temporary store, answers empty on a store with no data, and
 * keeps working after ClearData. It also checks that user and system stores lie under the
 * configured data folders.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Amazon.MCP.Plugin.SecureStorage;
using Xunit;

namespace Tests.Persistence
{
    /// <summary>
    /// The minimal entry type; StoragePrefix names the set its entries are stored under.
    /// </summary>
    public class TestEntry : PersistantEntry
    {
        public override string StoragePrefix => "testentries";
        public string Title { get; set; }
    }

    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// A fresh random folder per test instance, deleted in Dispose.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        [Fact]
        public void EntriesAreUpsertedReadListedAndRemoved()
        {
            var db = new BaseDatabaseInstance<TestEntry>(new TestablePersistence(_root));
            db.Add(new TestEntry { Id = "a", Title = "A" });
            db.Add(new TestEntry { Id = "b", Title = "B" });
            // Adding an existing id replaces that entry, so "a" ends with title "A2" and only two
            // entries remain.
            db.Add(new TestEntry { Id = "a", Title = "A2" });

            Assert.Equal("A2", db.Get("a").Title);
            // All does not promise an order, so the ids are sorted before comparing; All(1)
            // returns at most one entry.
            Assert.Equal(new[] { "a", "b" }, db.All(10).Select(e => e.Id).OrderBy(i => i));
            Assert.Single(db.All(1));
            Assert.Null(db.Get("c"));

            // Removal goes by id alone; the title of the entry passed does not matter.
            db.Remove(new TestEntry { Id = "a" });
            Assert.Null(db.Get("a"));
            db.RemoveAll();
            Assert.Empty(db.All(10));
        }

        [Fact]
        public void MissingIndexAnswersEmptyAndClearDataDropsEverything()
        {
            var persistence = new TestablePersistence(_root);
            var db = new BaseDatabaseInstance<TestEntry>(persistence);
            // A store with no data yet lists nothing, returns null and accepts a remove without
            // throwing.
            Assert.Empty(db.All(10));
            Assert.Null(db.Get("a"));
            db.Remove(new TestEntry { Id = "a" });

            db.Add(new TestEntry { Id = "a" });
            // ClearData empties the store while the database object stays usable for new adds.
            persistence.ClearData();
            Assert.Empty(db.All(10));
            db.Add(new TestEntry { Id = "b" });
            Assert.NotNull(db.Get("b"));
        }

        [Fact]
        public void UserAndSystemStoresSitUnderTheConfiguredRoots()
        {
            var config = new TestableAppConfig();
            // Each store's root is DB_DIR inside the matching user or system data folder of the
            // config.
            Assert.Equal(Path.Combine(config.GetUserDataDirectory(), PersistencePlugin.DB_DIR), new UserPersistencePlugin(config).DataRoot());
            Assert.Equal(Path.Combine(config.GetSystemDataDirectory(), PersistencePlugin.DB_DIR), new SystemPersistencePlugin(config).DataRoot());
        }
    }
}
