/*
 * Reports runtime failures, exceptions escaping handlers, and messages no handler took; it is
 * bound to a log-based provider.
 */
using System;

using Fuel.Messaging;

namespace FuelPump.Monitoring
{
    public interface IMonitoringProvider
    {
        void LogRuntimeFailure(Exception ex);
        void LogUnhandledHandlerException(Exception ex);
        void LogUnhandledMessage(Message message);
    }
}
