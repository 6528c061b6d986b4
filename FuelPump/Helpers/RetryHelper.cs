/*
 * Runs an asynchronous operation again after failures until it succeeds or a policy says stop. The
 * ApiConfig overload builds that policy from a retry count, a delay between attempts and an
 * overall timeout, then passes it to the generic loop. The loop calls the operation and, after
 * each failure, awaits the policy's answer, rethrowing the last exception when the answer is
 * false. IsRetriable classifies exceptions by walking up to ten levels of inner exceptions.
 */
namespace FuelPump.Helpers
{
    using System;
    using System.Net;
    using System.Threading.Tasks;

    using log4net;
    using FuelPump.Services.Config;

    /// <summary>
    /// Helper class to repeat failed tasks
    /// </summary>
    public class RetryHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RetryHelper));
        /// <summary>
        /// The policy returns a task so it can wait out a delay before answering true.
        /// </summary>
        public delegate Task<bool> ShouldRetry(Exception ex);

        public static Task<TResult> Retry<TResult>(Func<Task<TResult>> task, ApiConfig apiConfig)
        {
            // A null or non-positive count means no retries, only one attempt; for example,
            // retries = 3 allows up to 4 attempts.
            var retriesRemaining = (apiConfig.retries > 0) ? apiConfig.retries.Value : 0;

            Task timeoutTask = null;
            if (apiConfig.timeoutSeconds > 0)
            {
                // The clock starts before the first attempt, so it bounds all attempts and delays
                // together; for example, 2.5 seconds gives 2500 ms.
                timeoutTask = Task.Delay((int)(apiConfig.timeoutSeconds * 1000));
            }

            var retryTask = Retry(task, thrownException =>
            {
                // The closure captures the counter, so it is shared by every failure within this
                // one call.
                if (!IsRetriable(thrownException) || retriesRemaining <= 0)
                {
                    LOG.Error($"Failing task, IsRetriable={IsRetriable(thrownException)}; retriesRemaining={retriesRemaining}", thrownException);
                    return Task.FromResult(false);
                }
                // The timeout is checked only between attempts, so an attempt that is already
                // running is not stopped here.
                if (timeoutTask != null && timeoutTask.IsCompleted)
                {
                    LOG.Error($"Attempt failed after timeout", thrownException);
                    return Task.FromResult(false);
                }
                retriesRemaining--;
                // A null delay means the next attempt starts at once.
                return Task.Delay((int) ((apiConfig.retryDelaySeconds ?? 0) * 1000)).ContinueWith(completedTask2 =>
                {
                    return true;
                });
            });

            if (timeoutTask == null)
            {
                return retryTask;
            }
            else
            {
                // If the timeout finishes first, the caller gets TimeoutException while retryTask
                // may keep running. A faulted retryTask is rethrown as its AggregateException, so
                // the original exception arrives nested inside it.
                return Task.WhenAny(retryTask, timeoutTask).ContinueWith(completedTask => {
                    if (!retryTask.IsCompleted)
                    {
                        throw new TimeoutException();
                    }
                    else if (retryTask.IsFaulted)
                    {
                        throw retryTask.Exception;
                    }
                    else
                    {
                        return retryTask.Result;
                    }
                });
            }
        }

        public static async Task<TResult> Retry<TResult>(Func<Task<TResult>> task, ShouldRetry shouldRetry)
        {
            Exception lastException;
            do
            {
                try
                {
                    // The first successful result ends the loop at once.
                    return await task();
                }
                catch (Exception ex)
                {
                    lastException = ex;
                }
            } while (await shouldRetry(lastException));

            // This is reached only after the policy declines, and it rethrows the failure from the
            // last attempt.
            throw lastException;
        }

        private static bool IsRetriable(Exception e)
        {
            // Keep track of how far in we are from the root exception since sometimes the type information
            // is nested deep.
            for (var level = 0; level < 10 && e != null; e = e.InnerException, level++)
            {
                if (e is InvalidConfigurationException)
                {
                    // A configuration error anywhere in the chain is never retried.
                    return false;
                }
                var webException = e as WebException;
                if (webException != null)
                {
                    // This usually indicates a DNS issue, which we shouldn't retry.
                    return webException.Status != WebExceptionStatus.NameResolutionFailure;
                }
            }
            // Retry everything else, because the other exceptions we get from our dependencies are hard to distinguish.
            return true;
        }
    }

}
