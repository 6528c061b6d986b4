/*
 * Stand-in: the report the bug-report service takes.
 */
using System;
using System.Collections.Generic;

namespace Dratavo.ServiceClients.Contracts
{
    public enum BugReportType
    {
        General,
        Crash,
        Automatic
    }

    public class BugReport
    {
        public BugReportType Type { get; set; }
        public string Contact { get; set; }
        public string Description { get; set; }
        public string Exception { get; set; }
        public string ClientVersion { get; set; }
        public DateTime Created { get; set; }
        public IList<string> Log { get; set; }
        public IDictionary<string, string> Attachments { get; set; }
    }
}
