/*
 * Samples a transfer's received byte count at a fixed rate while enabled, keeps the latest
 * samples, and estimates the seconds left from the rate over the last few seconds of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Amazon.MCP.LauncherApp.Util
{
    /// <summary>The transfer a TransferTimer samples.</summary>
    public interface ITransferedBytes
    {
        long BytesReceived { get; }
    }

    public class TransferTimer : IDisposable
    {
        private readonly ITransferedBytes _transfer;
        private readonly double _secondsForAvg;
        private readonly int _maxSamples;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<(double Seconds, long Bytes)> _history = new Queue<(double Seconds, long Bytes)>();
        private readonly Timer _timer;

        /// <summary>
        /// Samples every sampleRateMs, keeps at most maxSamples, and averages the rate over the
        /// last secondsForAvg seconds.
        /// </summary>
        public TransferTimer(ITransferedBytes transfer, int sampleRateMs, float secondsForAvg, int maxSamples, bool isEnabled)
        {
            _transfer = transfer;
            _secondsForAvg = secondsForAvg;
            _maxSamples = maxSamples;
            IsEnabled = isEnabled;
            _timer = new Timer(_ => sample(), null, sampleRateMs, sampleRateMs);
        }

        /// <summary>While false, no samples are taken; those already taken are kept.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Elapsed seconds and bytes received at each sample, oldest first.</summary>
        public IReadOnlyCollection<(double Seconds, long Bytes)> BytesReceivedHistory => _history;

        /// <summary>
        /// Seconds needed for the remaining megabytes at the recent rate; int.MaxValue while no
        /// bytes have arrived in that time.
        /// </summary>
        public double EstimateSecLeft(double mbRemaining)
        {
            lock (_history)
            {
                if (_history.Count < 2) return int.MaxValue;
                var last = _history.Last();
                var first = _history.First(s => last.Seconds - s.Seconds <= _secondsForAvg);
                var seconds = last.Seconds - first.Seconds;
                var mbPerSec = seconds > 0 ? (last.Bytes - first.Bytes) / 1024.0 / 1024.0 / seconds : 0;
                return mbPerSec > 0 ? mbRemaining / mbPerSec : int.MaxValue;
            }
        }

        private void sample()
        {
            if (!IsEnabled) return;
            lock (_history)
            {
                _history.Enqueue((_clock.Elapsed.TotalSeconds, _transfer.BytesReceived));
                while (_history.Count > _maxSamples)
                    _history.Dequeue();
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
