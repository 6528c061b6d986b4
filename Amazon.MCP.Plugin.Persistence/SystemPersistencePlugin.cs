/*
 * Roots all stores in a "db" folder inside the machine-wide data directory.
 */
using System.IO;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Plugin.Persistence
{
    public class SystemPersistencePlugin : PersistencePlugin
    {
        public SystemPersistencePlugin(IAppConfigPlugin appConfig) : base(
            Path.Combine(appConfig.GetSystemDataDirectory(), DB_DIR))
        {
        }
    }
}
