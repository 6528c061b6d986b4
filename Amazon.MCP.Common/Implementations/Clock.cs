/*
 * Reports the current local time, as DateTime.Now gives it, through IClock.
 */
using System;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Common.Implementations
{
    public class Clock : IClock
    {
        public DateTime Now() => DateTime.Now;
    }
}
