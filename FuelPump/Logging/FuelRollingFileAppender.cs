/*
 * A log4net rolling file appender that lets the base class roll the file at most once every 30
 * minutes. After each roll it queues the newest log files for upload and prunes older ones through
 * AsyncSpectatorUploader.
 */
using log4net.Appender;
using log4net.Core;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using Amazon.Diagnostics.Spectator;

namespace FuelPump.Logging
{
    internal class FuelRollingFileAppender : RollingFileAppender
    {
        private static readonly Type declaringType = typeof(RollingFileAppender);
        private DateTime _rollNext;
        private readonly AsyncSpectatorUploader _uploader;

        public FuelRollingFileAppender() : base()
        {
            // The first roll is allowed 30 minutes after the appender is created.
            _rollNext = CalculateRollNextDateTime(DateTime.Now);
            // Looking for log format like FuelPump.log_01-02-17_1521.log
            _uploader = new AsyncSpectatorUploader(new AppInfo(),
                Constants.LOG_PATH,
                "FuelPump.log_*.log");
        }

        private DateTime CalculateRollNextDateTime(DateTime from)
        {
            return from.AddMinutes(30);
        }

        protected override void AdjustFileBeforeAppend()
        {
            var now = DateTime.Now;
            // For example, if the last roll was at 10:00, the next is due at 10:30, and an append
            // at 10:29 returns here without calling the base adjustment.
            if (now < _rollNext) // If not arrived at next roll over interval
                return;

            _rollNext = CalculateRollNextDateTime(now);
            base.AdjustFileBeforeAppend();
           // This runs after the base roll, so the file just closed is among the files listed for
           // upload.
           _uploader.EnqueuePrevious();
        }
    }
}
