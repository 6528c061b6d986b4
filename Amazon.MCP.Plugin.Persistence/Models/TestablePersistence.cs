/*
 * Uses the given folder directly as the data root; Dispose does nothing.
 */
using System;

namespace Amazon.MCP.Plugin.Persistence.Models
{
    public class TestablePersistence : PersistencePlugin, IDisposable
    {
        public TestablePersistence(string datadir) : base(datadir)
        {
        }

        public void Dispose()
        {
        }
    }
}
