using System;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Utilities
{
    public static class LogicUtilities
    {
        /// <summary>
        /// Runs attempt (numbered from 1) until it returns true, at most retries + 1 times, waiting
        /// waitSec[n - 1] seconds before retry n (the last wait again when the array is shorter).
        /// False when the attempts ran out or the token was cancelled, which also ends a wait.
        /// </summary>
        public static async Task<bool> DoWithRetryAsync(Func<int, Task<bool>> attempt, int retries, int[] waitSec, CancellationToken? cancellationToken = null)
        {
            var token = cancellationToken ?? CancellationToken.None;
            for (var attemptCount = 1; ; attemptCount++)
            {
                if (await attempt(attemptCount))
                    return true;
                if (attemptCount > retries || token.IsCancellationRequested)
                    return false;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(waitSec[Math.Min(attemptCount, waitSec.Length) - 1]), token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }
    }
}
