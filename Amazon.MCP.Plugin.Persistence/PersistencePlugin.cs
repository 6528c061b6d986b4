/*
 * Holds the root folder under which each entry type keeps its own index subfolder, and can delete
 * that whole tree at once. Subclasses decide where the root sits.
 */
using Amazon.MCP.Common.Contracts;
using Serilog;

namespace Amazon.MCP.Plugin.Persistence
{
    using System.IO;

    public abstract class PersistencePlugin : IPersistence
    {
        public const string DB_DIR = "db";

        private readonly string _dataDirectoryBase;

        public PersistencePlugin(string persistenceRoot)
        {
            _dataDirectoryBase = persistenceRoot;
        }

        public void ClearData()
        {
            Log.Information("PersistencePlugin.ClearData()");
            try
            {
                // The recursive delete removes every store's index; later reads then find no
                // folder and return nothing.
                Directory.Delete(_dataDirectoryBase, true);
            }
            catch (DirectoryNotFoundException)
            {
                // no harm. that's what we're trying to do, anyway
            }
            catch (IOException ex)
            {
                Log.Error(ex, $"Couldn't delete directory at {DataRoot()}");
            }
        }

        public string DataRoot()
        {
            return _dataDirectoryBase;
        }
    }
}
