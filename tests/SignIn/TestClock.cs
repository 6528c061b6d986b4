using System;
using Amazon.MCP.Common.Contracts;

namespace Tests.SignIn
{
    /// <summary>A clock a test moves by hand.</summary>
    public class TestClock : IClock
    {
        public DateTime Time { get; set; } = DateTime.Now;
        public DateTime Now() => Time;
    }
}
