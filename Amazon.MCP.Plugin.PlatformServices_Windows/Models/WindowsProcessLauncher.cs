using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Serilog;

namespace Amazon.MCP.Plugin.PlatformServices_Windows.Models
{
    public class WindowsProcessLauncher : IProcessLauncher
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Held for the life of the process by the instance that runs.</summary>
        private static Mutex _singleInstance;

        public bool IsRunning(string exePath)
        {
            return FindProcesses(exePath).Any();
        }

        /// <summary>Kills the copies of exePath whose threads are all suspended; true when there were any.</summary>
        public bool TryKillSuspendedProcesses(string exePath)
        {
            var found = false;
            foreach (var process in FindProcesses(exePath))
            {
                try
                {
                    if (process.Threads.Cast<ProcessThread>().All(t => t.ThreadState == System.Diagnostics.ThreadState.Wait && t.WaitReason == ThreadWaitReason.Suspended))
                    {
                        Log.Warning($"Killing suspended process {process.Id} of '{exePath}'");
                        process.Kill();
                        found = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Couldn't check process {process.Id}");
                }
            }
            return found;
        }

        /// <summary>
        /// Starts the game's main command in its install folder, with the launch config's arguments
        /// before the product's (or the product's alone), and the SDK folder on its PATH.
        /// </summary>
        public LaunchResult LaunchGame(string sdkLocation, string installDirectory, LaunchConfig launchConfig, string[] productArgs, bool productArgsIgnoreAppCfg)
        {
            var args = (productArgsIgnoreAppCfg ? new string[0] : launchConfig.Main.Args ?? new string[0])
                .Concat(productArgs ?? new string[0]).ToArray();
            var environment = new Dictionary<string, string>
            {
                ["PATH"] = sdkLocation + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")
            };
            return LaunchProcess("Game", installDirectory, Path.Combine(installDirectory, launchConfig.Main.Command), args, false, null, environment);
        }

        /// <summary>
        /// When waiting, the exit code decides: one of validReturns, or 0 when there are none, is
        /// Success; otherwise BadReturn, or ExitCodeNonZero when there are none.
        /// </summary>
        public LaunchResult LaunchProcess(string name, string workingDirectory, string file, string[] args, bool waitForExit,
            int[] validReturns, IDictionary<string, string> environment)
        {
            Log.Information($"WindowsProcessLauncher.LaunchProcess({name}, {file})");
            try
            {
                var startInfo = new ProcessStartInfo(file, string.Join(" ", (args ?? new string[0]).Select(Quote)))
                {
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(file)
                };
                foreach (var variable in environment ?? new Dictionary<string, string>())
                    startInfo.EnvironmentVariables[variable.Key] = variable.Value;

                var process = Process.Start(startInfo);
                var result = new LaunchResult { Status = LaunchResult.EStatus.Success, Process = process };
                if (!waitForExit)
                    return result;

                process.WaitForExit();
                result.ExitCode = process.ExitCode;
                if (validReturns != null)
                    result.Status = validReturns.Contains(result.ExitCode) ? LaunchResult.EStatus.Success : LaunchResult.EStatus.BadReturn;
                else if (result.ExitCode != 0)
                    result.Status = LaunchResult.EStatus.ExitCodeNonZero;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Couldn't start {name} '{file}'");
                return new LaunchResult { Status = LaunchResult.EStatus.Error, Exception = ex };
            }
        }

        /// <summary>
        /// True when another instance holds the name; its window is brought to the front and this
        /// one should quit. Otherwise this instance takes the name.
        /// </summary>
        public bool FocusOrQuitIfRunning(string instanceName)
        {
            _singleInstance = new Mutex(true, instanceName, out bool createdNew);
            if (createdNew)
                return false;

            var current = Process.GetCurrentProcess();
            foreach (var other in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id))
            {
                try
                {
                    SetForegroundWindow(other.MainWindowHandle);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Couldn't focus the running instance");
                }
            }
            return true;
        }

        /// <summary>
        /// Processes named after the executable. Where the OS tells a process's image path, it must
        /// be this one; a process run by a host (as Mono runs .exe files) is known by name alone.
        /// </summary>
        private static IEnumerable<Process> FindProcesses(string exePath)
        {
            var fullPath = Path.GetFullPath(exePath);
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
            {
                string image = null;
                try
                {
                    image = process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    // Not ours to read: known by name alone.
                }
                if (image == null || !string.Equals(Path.GetFileName(image), Path.GetFileName(fullPath), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFullPath(image), fullPath, StringComparison.OrdinalIgnoreCase))
                    yield return process;
            }
        }

        private static string Quote(string arg)
        {
            return arg.Any(char.IsWhiteSpace) ? "\"" + arg + "\"" : arg;
        }
    }
}
