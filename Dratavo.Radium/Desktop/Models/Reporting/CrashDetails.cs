using System;

namespace Dratavo.Radium.Desktop.Models.Reporting
{
    /// <summary>A crash as written to the crash log: where it was caught, its details and when.</summary>
    public class CrashDetails
    {
        public CrashDetails(string source, string details, DateTime created)
        {
            Source = source;
            Details = details;
            Created = created;
        }

        public string Source { get; }
        public string Details { get; }
        public DateTime Created { get; }
    }
}
