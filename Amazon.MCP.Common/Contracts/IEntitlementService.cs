/*
 * Declares the sync of owned games from the entitlement service, its result, and the retry policy
 * used by the retrying sync. The outcome comes back as a SyncGoodsResult, not as a bare list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Asks the entitlement service which games the user owns.</summary>
    public interface IEntitlementService
    {
        /// <summary>
        /// The token is nullable and defaults to null, so callers may leave it out.
        /// </summary>
        Task<SyncGoodsResult> SyncGoods(CancellationToken? cancellationToken = default(CancellationToken?));

        Task<SyncGoodsResult> SyncGoodsWithRetry(IRetryPolicy retryPolicy, CancellationToken? cancellationToken = default(CancellationToken?));
    }

    public class SyncGoodsResult
    {
        public enum EResult
        {
            Success,
            AuthFailure,
            Failure
        }

        public EResult Result { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result that never receives goods still has a list to
        /// enumerate.
        /// </summary>
        public List<GameProductInfo> Goods { get; set; } = new List<GameProductInfo>();
        public Exception CaughtException { get; set; }
    }

    /// <summary>Whether a failed call is tried again.</summary>
    public interface IRetryPolicy
    {
        bool ShouldRetry(int failedAttempts);
    }

    /// <summary>Tries again up to a number of times.</summary>
    public class RetryCountPolicy : IRetryPolicy
    {
        private readonly int _retries;

        public RetryCountPolicy(int retries)
        {
            _retries = retries;
        }

        /// <summary>
        /// With retries 2, failedAttempts 1 and 2 give true and 3 gives false. With retries 0, only
        /// a failedAttempts of 0 or below gives true.
        /// </summary>
        public bool ShouldRetry(int failedAttempts) => failedAttempts <= _retries;
    }
}
