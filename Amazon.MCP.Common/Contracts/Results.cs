namespace Amazon.MCP.Common.Contracts
{
    /// <summary>
    /// How an install or update ended. The launcher, the installer window and the client name
    /// some outcomes differently; each such name is an alias of the one the client's switch
    /// handles, so the meaning survives the installer's exit code.
    /// </summary>
    public enum EInstallUpdateProductResult
    {
        Success,
        SuccessLaunchGame,
        Canceled,
        Failed,
        Busy,
        NotEntitled,
        FailedHook,
        ConfigFileMissing,
        DownloadFailed,
        FailedToDownloadManifest,
        NotEnoughDiskSpace,
        UserIsNotAdmin,
        FileCopyFailed,
        InstallDirCreateFailed,
        StartGameFailed,

        COMPLETE_LAUNCH = SuccessLaunchGame,
        CANCEL = Canceled,
        Cancelled = Canceled,
        FAILED = Failed,
        FailNotEntitled = NotEntitled,
        InvalidEntitlement = NotEntitled,
        DiskIOError = NotEnoughDiskSpace,
        NoPermissions = UserIsNotAdmin,
        FailedCantRunUAC = UserIsNotAdmin,
    }

    /// <summary>
    /// How a launch ended. The launcher's names are aliases of the client's where they mean the
    /// same, so each result reaches the client's matching case.
    /// </summary>
    public enum ELaunchProductResult
    {
        Success,
        UnknownFailure,
        Cancelled,
        NotEntitled,
        NotInstalled,
        ProductOutOfDate,
        FailedToDownloadManifest,
        ProductNeedsUpdate,
        ConfigFileMissing,
        InvalidConfigFile,
        ProcessLaunchFailure,
        EntitlementTimeout,
        AlreadyRunning,
        Busy,
        LaunchRestrictedGeoRegion,

        Canceled = Cancelled,
        GameNotEntitled = NotEntitled,
        GameNotInstalled = NotInstalled,
        NeedsUpdate = ProductOutOfDate,
        CheckUpdateFailed = FailedToDownloadManifest,
        GameLaunchConfigNotFound = ConfigFileMissing,
        MainExecutableNotFound = InvalidConfigFile,
        GameLaunchFailed = ProcessLaunchFailure,
    }

    /// <summary>The data remover's exit code.</summary>
    public enum EUninstallResult
    {
        Success = 0,
        Failed = 1,
        Cancelled = 2,
        Failed_IsRunning = 3
    }

    /// <summary>
    /// How a migration ended, ordered by severity: the migration keeps the worst it met.
    /// Failed is the client's name for a migration that had to stop.
    /// </summary>
    public enum EMigrationResult
    {
        Success,
        Warning,
        FailureContinue,
        Failure,
        FailureTerminate,
        SucceededBetaClosedBetaUser,
        StopTimeout,

        Failed = FailureTerminate,
    }
}
