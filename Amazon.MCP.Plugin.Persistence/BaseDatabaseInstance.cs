/*
 * Keeps one Lucene index per entry type T, in a folder named by T's StoragePrefix under a data
 * root, and maps entries to and from Lucene documents. Each read opens a fresh IndexSearcher
 * through Searcher(). That call yields null while the index folder is missing, so reads then give
 * an empty list or null instead of failing. Every change goes through Writer(), which opens an
 * IndexWriter, runs the change, commits and disposes it. Entries are always matched by an exact
 * term on their Id field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.MCP.Common.Contracts;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.ObjectMapping;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Serilog;
using Path = System.IO.Path;

namespace Amazon.MCP.Plugin.Persistence
{
    public class BaseDatabaseInstance<T> : IFuelDatabase<T> where T : PersistantEntry, new()
    {
        /// <summary>
        /// Opened once in the constructor, and reopened by Searcher() whenever its folder has gone
        /// missing.
        /// </summary>
        private FSDirectory _luceneDirectory;
        public string DataDirectory { get; private set; }

        //  ctor -----------------------------------------------------------------------------
        public BaseDatabaseInstance(IPersistence persistence) : this(persistence.DataRoot())
        {
        }

        public BaseDatabaseInstance(string dataDirectoryBase)
        {
            Log.Information("BaseDatabaseInstance.BaseDatabaseInstance()");

            // A throwaway instance is built only to read the prefix, which is why T needs a public
            // parameterless constructor.
            var storagePrefix = new T().StoragePrefix;
            DataDirectory = Path.Combine(dataDirectoryBase, storagePrefix);
            // The folder may not exist yet; Searcher() checks for that before any read.
            _luceneDirectory = FSDirectory.Open(DataDirectory);
        }

        /// <summary>
        /// Save a new value or update an existing value for this database.
        /// </summary>
        /// <param name="t">The entry to save; its Id is used to find / delete it later.</param>
        public void Add(T t)
        {
            Log.Information($"BaseDatabaseInstance.Add({t})");

            using (var searcher = Searcher())
            {
                var document = t.ToDocument();
                // if there's no database, then nothing to search (so don't search)
                if (searcher == null)
                {
                    // With no index yet, Writer() runs with its create flag set, so the first Add
                    // builds the index.
                    Writer(writer => writer.AddDocument(document));
                }
                else
                {
                    var tq = IdTermQuery(t.Id);
                    // One hit is enough to decide between update and add. For example, adding an
                    // entry with Id "a" twice leaves one document, because the second call finds
                    // the first and replaces it.
                    var result = searcher.Search<T>(tq, 1);
                    if (result.TotalHits > 0) // found
                        Writer(w => w.UpdateDocument(IdTerm(t.Id), document));
                    else
                        Writer(w => w.AddDocument(document));
                }
            }
        }

        public List<T> All(int maxResults)
        {
            Log.Information($"BaseDatabaseInstance.All({maxResults})");
            // Any positive limit caps how many entries come back; the result order is Lucene's
            // score order.
            return All(new MatchAllDocsQuery(), maxResults);
        }

        public List<T> All(Query query, int maxResults)
        {
            Log.Information($"BaseDatabaseInstance.All({query}, {maxResults})");

            using (var searcher = Searcher())
            {
                if (searcher == null)
                    return new List<T>();

                // Only the top maxResults hits are loaded, and each stored document is fetched by
                // its internal doc number.
                var results = searcher.Search(query, maxResults).ScoreDocs
                    .Select(d => searcher.Doc(d.Doc));
                var entries = new List<T>();
                foreach (var document in results)
                {
                    // Turns the stored fields back into a T through the object-mapping library.
                    var entry = document.ToObject<T>();
                    entries.Add(entry);
                }
                return entries;
            }
        }

        public T Get(string id)
        {
            return Get(IdTerm(id));
        }

        public T Get(Term term)
        {
            return Get(new TermQuery(term));
        }

        /// <summary>
        /// Returns only the first hit. It returns null both when nothing matches and when no index
        /// exists yet.
        /// </summary>
        public T Get(Query query)
        {
            using (var searcher = Searcher())
            {
                if (searcher == null)
                    return null;
                var result = searcher.Search<T>(query, 1);
                if (result.TotalHits < 1)
                {
                    return null;
                }

                var document = searcher.Doc(result.ScoreDocs[0].Doc);
                return document.ToObject<T>();
            }
        }

        public void Remove(T t)
        {
            Log.Information($"BaseDatabaseInstance.Remove({t})");

            // Deletes every document whose Id term matches. An Id that isn't in the index changes
            // nothing and raises no error.
            Writer(w => w.DeleteDocuments(IdTermQuery(t.Id)));
        }

        public void RemoveAll()
        {
            Log.Information("BaseDatabaseInstance.RemoveAll()");

            // Empties the index but leaves its folder on disk.
            Writer(w => w.DeleteAll());
        }

        /// <summary>
        /// This ensures the Lucene Writer is properly opened &amp; closed with a using(){} block.
        /// Changes are committed before the writer is disposed.
        /// </summary>
        /// <param name="func"></param>
        protected virtual void Writer(Action<IndexWriter> func)
        {
            Log.Information("BaseDatabaseInstance.Writer()");

            bool create = !DirectoryReader.IndexExists(_luceneDirectory); //If there is no index, create a new one! Otherwise do not override existing indexes!
            var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new KeywordAnalyzer())
            {
                OpenMode = create ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND
            };
            using (IndexWriter writer = new IndexWriter(_luceneDirectory, config))
            {
                func(writer);
                // The commit makes the change visible to the next searcher, which each read opens
                // fresh.
                writer.Commit();
            }
        }

        private DisposableSearcher Searcher()
        {
            try
            {
                // The folder can vanish after construction, for example when the data root is
                // deleted; the directory is reopened and null returned if it's still absent.
                if (_luceneDirectory == null || !_luceneDirectory.Directory.Exists)
                {
                    _luceneDirectory = FSDirectory.Open(DataDirectory);
                    if (_luceneDirectory == null || !_luceneDirectory.Directory.Exists) return null;
                }
                // Only missing-directory failures become null below; any other exception reaches
                // the caller.
                return new DisposableSearcher(DirectoryReader.Open(_luceneDirectory));
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                Log.Information($"BaseDatabaseInstance.Searcher() [no harm] Couldn't' create database: {ex.GetType()}");
                return null;
            }
        }

        /// <summary>
        /// An IndexSearcher that closes its reader when disposed, as the searchers of Lucene 3 did.
        /// </summary>
        private sealed class DisposableSearcher : IndexSearcher, IDisposable
        {
            private readonly IndexReader _reader;

            public DisposableSearcher(IndexReader reader) : base(reader)
            {
                _reader = reader;
            }

            public void Dispose()
            {
                _reader.Dispose();
            }
        }

        private Term IdTerm(string id)
        {
            // Builds an exact, unanalysed term on the field named after PersistantEntry.Id; all Id
            // lookups, updates and deletes share it.
            return new Term(nameof(PersistantEntry.Id), id);
        }

        private TermQuery IdTermQuery(string id)
        {
            return new TermQuery(IdTerm(id));
        }
    }
}
