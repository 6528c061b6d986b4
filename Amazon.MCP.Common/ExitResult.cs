using System;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Common
{
    /// <summary>
    /// How a helper program ended, in general terms. The installer's and the migration's names are
    /// aliases of the client's where they mean the same.
    /// </summary>
    public enum EAppResult
    {
        Success,
        Failure,
        Exception,
        Canceled,
        Timeout,
        Network_Unavailable,
        NoToken,
        BadOrExpiredToken,
        FailInvalidOperation,
        FailNotEntitledToProduct,
        FailedBadParams,
        FailedStartup,
        FailedGeneralUnhandled,

        SUCCESS = Success,
        FailNoAuth = NoToken,
        FailedNotLoggedIn = NoToken,
        FailInvalidRefreshToken = BadOrExpiredToken,
        FailedRequireRelogin = BadOrExpiredToken,
    }

    /// <summary>
    /// A helper program's result: its kind and value travel together in the process exit code,
    /// kind * 64 + value, so that the client can read both back; it fits the 8 bits an exit code
    /// keeps on every OS.
    /// </summary>
    public class ExitResult
    {
        public enum EResultType
        {
            AppResult,
            InstallerUpdaterResult,
            MigrationResult,

            /// <summary>The client reads general results under this name.</summary>
            RedistInstallResult = AppResult,
        }

        private const int KIND = 64;
        private readonly int _value;

        public ExitResult(EAppResult result) : this(EResultType.AppResult, (int)result) { }

        public ExitResult(EInstallUpdateProductResult result) : this(EResultType.InstallerUpdaterResult, (int)result) { }

        public ExitResult(EMigrationResult result) : this(EResultType.MigrationResult, (int)result) { }

        private ExitResult(EResultType type, int value)
        {
            Type = type;
            _value = value;
        }

        public EResultType Type { get; }

        public EAppResult AppResult => (EAppResult)_value;

        public EInstallUpdateProductResult InstallUpdateProductResult => (EInstallUpdateProductResult)_value;

        public EMigrationResult MigrationResult => (EMigrationResult)_value;

        /// <summary>True for a general success.</summary>
        public bool IsAppSuccess() => Type == EResultType.AppResult && AppResult == EAppResult.Success;

        public int ToExitCodeInt() => (int)Type * KIND + _value;

        /// <summary>The result an exit code carries, or null when it carries none.</summary>
        public static ExitResult TryDeduceFromExitCodeInt(int exitCode)
        {
            var type = (EResultType)(exitCode / KIND);
            if (exitCode < 0 || !Enum.IsDefined(typeof(EResultType), type))
                return null;
            return new ExitResult(type, exitCode % KIND);
        }

        public override string ToString()
        {
            switch (Type)
            {
                case EResultType.InstallerUpdaterResult:
                    return $"{Type}:{InstallUpdateProductResult}";
                case EResultType.MigrationResult:
                    return $"{Type}:{MigrationResult}";
                default:
                    return $"{Type}:{AppResult}";
            }
        }
    }
}
