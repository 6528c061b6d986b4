/*
 * Gives the current time as a DateTime from whichever clock implementation is supplied.
 */
using System;

namespace Amazon.MCP.Common.Contracts
{
    public interface IClock
    {
        DateTime Now();
    }
}
