/*
 * Stand-in for the bug-report service that takes the desktop client's crash and user reports.
 * Each report is kept as a file in the data folder (bugreports/).
 */
using System;

namespace StandIn
{
    public partial class Server
    {
        private void AddBugReportRoutes()
        {
            Route("POST", "/bugreports", context => Keep(context, "bugreports", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"));
        }
    }
}
