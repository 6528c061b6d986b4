namespace Amazon.MCP.Common.Resources
{
    /// <summary>The names that metrics are counted under.</summary>
    public static class MetricStrings
    {
        public const string METRICS_GameFolderMigrationFailure = "GameFolderMigrationFailure";
        public const string METRICS_GameMigrationFailure = "GameMigrationFailure";
        public const string METRIC_Cancel = "Cancel";
        public const string METRIC_Crash = "Crash";
        public const string METRIC_DownloadSourcePrimary = "DownloadSourcePrimary";
        public const string METRIC_DownloadSourceSecondary = "DownloadSourceSecondary";
        public const string METRIC_Empty = "Empty";
        public const string METRIC_Failure = "Failure";
        public const string METRIC_ImageCacheMiss = "ImageCacheMiss";
        public const string METRIC_Invalid = "Invalid";
        public const string METRIC_JobAvgTransferKBPerSec = "JobAvgTransferKBPerSec";
        public const string METRIC_LaunchExitCodeNonZero = "LaunchExitCodeNonZero";
        public const string METRIC_MissingId = "MissingId";
        public const string METRIC_MoveDbFailure = "MoveDbFailure";
        public const string METRIC_ParseSuccess = "ParseSuccess";
        public const string METRIC_PermissionFailure = "PermissionFailure";
        public const string METRIC_RootPermUpdateFailure = "RootPermUpdateFailure";
        public const string METRIC_RootPermUpdateRecoverableFailure = "RootPermUpdateRecoverableFailure";
        public const string METRIC_Start = "Start";
        public const string METRIC_Success = "Success";
        public const string METRIC_UnhandledException = "UnhandledException";
        public const string METRIC_UninstallCreateFailure = "UninstallCreateFailure";
        public const string METRIC_UninstallInfoMissing = "UninstallInfoMissing";
        public const string METRIC_UninstallNotInstalled = "UninstallNotInstalled";
        public const string METRIC_WebErrorFormat = "WebError:{0}";
        public const string PIVOT_ProductId = "ProductId";
        public const string SOURCE_Crash = "Crash";
        public const string SOURCE_DownloadFile = "DownloadFile";
        public const string SOURCE_DownloadJob = "DownloadJob";
        public const string SOURCE_Entitlements = "Entitlements";
        public const string SOURCE_InstallGame = "InstallGame";
        public const string SOURCE_LaunchGame = "LaunchGame";
        public const string SOURCE_MigrationService = "MigrationService";
        public const string SOURCE_Mode = "Mode";
        public const string SOURCE_UpdateGame = "UpdateGame";
        public const string SOURCE_Version = "Version";
    }
}
