using System;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Common.Data
{
    /// <summary>An OS user that ran the launcher, kept under the user's name.</summary>
    public class UserLog : PersistantEntry
    {
        public override string StoragePrefix => "UserLog";

        public DateTime Date { get; set; }
    }
}
