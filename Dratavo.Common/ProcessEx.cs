using System;
using System.Diagnostics;
using System.Linq;

namespace Dratavo.Common
{
    /// <summary>A process, with the few things the client asks of one.</summary>
    public class ProcessEx : IDisposable
    {
        private string _mainModuleFileName;

        public ProcessEx(Process process)
        {
            Process = process;
        }

        public Process Process { get; }

        public int Id => Process.Id;

        public int ExitCode => Process.ExitCode;

        public bool HasExited => Process.HasExited;

        /// <summary>
        /// The full path of the program, or an empty string when the OS will not tell it; read once,
        /// so that it is still known after the process has ended.
        /// </summary>
        public string MainModuleFileName
        {
            get
            {
                if (_mainModuleFileName == null)
                {
                    try
                    {
                        _mainModuleFileName = Process.MainModule?.FileName ?? string.Empty;
                    }
                    catch (Exception)
                    {
                        _mainModuleFileName = string.Empty;
                    }
                }
                return _mainModuleFileName;
            }
        }

        public void WaitForExit() => Process.WaitForExit();

        public bool WaitForExit(int milliseconds) => Process.WaitForExit(milliseconds);

        public void Kill() => Process.Kill();

        public static ProcessEx Start(ProcessStartInfo startInfo) => new ProcessEx(Process.Start(startInfo));

        public static ProcessEx GetCurrentProcess() => new ProcessEx(Process.GetCurrentProcess());

        public static ProcessEx[] GetProcessesByName(string processName, string machineName)
        {
            // Process names are given without the program's extension.
            var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName.Substring(0, processName.Length - 4) : processName;
            return Process.GetProcessesByName(name, machineName).Select(p => new ProcessEx(p)).ToArray();
        }

        public void Dispose() => Process.Dispose();

        public override string ToString() => $"{Id} {MainModuleFileName}";
    }
}
