/*
 * Reports runtime failures, handler exceptions and unhandled messages to the log.
 */
using System;

using log4net;

namespace FuelPump.Monitoring
{
    /// <summary>
    /// Maps each report to one log level: Fatal for a runtime failure, Error for a faulted handler,
    /// and Warn, with the header's type and request id, for a message no handler took.
    /// </summary>
    public class LogMonitoringProvider : IMonitoringProvider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LogMonitoringProvider));

        public void LogRuntimeFailure(Exception ex)
        {
            LOG.Fatal("Runtime failure", ex);
        }

        /// <summary>
        /// Program passes the faulted task's AggregateException, which wraps the handler's own
        /// exception.
        /// </summary>
        public void LogUnhandledHandlerException(Exception ex)
        {
            LOG.Error("A handler failed", ex);
        }

        public void LogUnhandledMessage(Message message)
        {
            var header = message.GetHeader();
            LOG.WarnFormat("No handler for message {0} of request {1}", header.MessageType, header.RequestId);
        }
    }
}
