/*
 * Roots all stores in a "db" folder inside the per-user data directory.
 */
using System.IO;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Plugin.Persistence
{
    public class UserPersistencePlugin : PersistencePlugin
    {
        public UserPersistencePlugin(IAppConfigPlugin appConfig) : base(
            Path.Combine(appConfig.GetUserDataDirectory(), DB_DIR))
        {
        }
    }
}
