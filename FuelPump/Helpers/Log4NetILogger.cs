/*
 * Lets the sign-in library log into FuelPump's log.
 */
using log4net;

namespace FuelPump.Helpers
{
    /// <summary>
    /// Forwards each Info and Error message unchanged to the wrapped log4net logger at the matching
    /// level.
    /// </summary>
    public class Log4NetILogger : Amazon.Auth.Map.ILogger
    {
        private readonly ILog m_log;

        /// <summary>
        /// A null log is accepted here and fails only when a message is first logged.
        /// </summary>
        public Log4NetILogger(ILog log)
        {
            m_log = log;
        }

        public void Info(string message)
        {
            m_log.Info(message);
        }

        public void Error(string message)
        {
            m_log.Error(message);
        }
    }
}
