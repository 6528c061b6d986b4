/*
 * The outcome of one file download and the download source a job starts from, with the rules
 * that say which outcomes are worth another try: the same file again at once (mid-job), the whole
 * job again after a wait (post-job), or the whole job with a fresh manifest, whose links replace
 * expired ones. DownloadFile sets some outcomes under other names than DownloadJob counts and
 * reports them by; those names are aliases of one value.
 */
namespace Amazon.MCP.Plugin.Download.Models.Enums
{
    public enum EDownloadResult
    {
        Inactive,
        Success,
        Canceled,
        InvalidParam,
        PathInvalid,
        PathTooLong,
        DeniedFileSystem,
        Forbidden,
        Expired,
        Unknown,
        FailureDiskWriteError,
        FailureDiskFull,
        FailureSizeMisMatch,
        FailureMultipleAttemptsExceedMaxCount,
        FailureDisconnect,
        FailureNotEnoughHardDiskSpace,
        FailureJobCancelled,
        FailureHashMismatch,

        FileWriteError = FailureDiskWriteError,
        OutOfSpace = FailureNotEnoughHardDiskSpace,
        NetworkError = FailureDisconnect,
        SocketError = FailureDisconnect,
    }

    public enum EDownloadSource
    {
        Primary,
        Secondary,
        FromEntitlementService = Primary,
    }

    public static class EDownloadResultRetryRules
    {
        /// <summary>A transfer that broke off or could not be written may work on the next try.</summary>
        public static bool WantsMidJobRetry(this EDownloadResult result)
        {
            switch (result)
            {
                case EDownloadResult.Inactive:
                case EDownloadResult.Unknown:
                case EDownloadResult.FailureDisconnect:
                case EDownloadResult.FailureSizeMisMatch:
                case EDownloadResult.FailureDiskWriteError:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Failures that another pass, from the other source, may mend; not those of the disk,
        /// paths or permissions, which wait on the user.
        /// </summary>
        public static bool WantsPostJobRetry(this EDownloadResult result)
        {
            switch (result)
            {
                case EDownloadResult.Inactive:
                case EDownloadResult.Unknown:
                case EDownloadResult.FailureDisconnect:
                case EDownloadResult.FailureSizeMisMatch:
                case EDownloadResult.FailureMultipleAttemptsExceedMaxCount:
                case EDownloadResult.FailureHashMismatch:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Refused links: the manifest is fetched again for new ones.</summary>
        public static bool WantsPostJobRetryWithManifest(this EDownloadResult result)
        {
            return result == EDownloadResult.Expired || result == EDownloadResult.Forbidden;
        }
    }
}
