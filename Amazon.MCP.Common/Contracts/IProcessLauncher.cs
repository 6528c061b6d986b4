/*
 * Declares process control by executable path: checking whether a process runs, killing suspended
 * copies, and starting either a game from its LaunchConfig or any process. Both launch calls
 * report back through a LaunchResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Amazon.MCP.Common.Data;

namespace Amazon.MCP.Common.Contracts
{
    public interface IProcessLauncher
    {
        bool IsRunning(string exePath);

        bool TryKillSuspendedProcesses(string exePath);

        LaunchResult LaunchGame(string sdkLocation, string installDirectory, LaunchConfig launchConfig, string[] productArgs, bool productArgsIgnoreAppCfg);

        /// <summary>
        /// args and validReturns have the same shape as a PostInstallCommand's Args and
        /// ValidReturns.
        /// </summary>
        LaunchResult LaunchProcess(string name, string workingDirectory, string file, string[] args, bool waitForExit,
            int[] validReturns, IDictionary<string, string> environment);
    }

    /// <summary>
    /// Status gives the outcome; ExitCode, Exception and Process carry the details of the launch.
    /// </summary>
    public class LaunchResult
    {
        public enum EStatus
        {
            Success,
            Error,
            BadReturn,
            ExitCodeNonZero,
            NoMonetization
        }

        public EStatus Status { get; set; }
        public int ExitCode { get; set; }
        public Exception Exception { get; set; }
        public Process Process { get; set; }
    }
}
