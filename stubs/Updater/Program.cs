/*
 * Stand-in for the client's self-updater (ValreZa.exe), which is not rebuilt.
 *   --check <branch>                        exits 0: up to date (the stand-in has no newer build)
 *   --update <branch> <client pid> <client> waits for the client to exit and starts it again with
 *                                           /updated, as the updater does once a build is installed
 * Anything else exits 2.
 */
using System;
using System.Diagnostics;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--check")
            {
                return 0;
            }
            if (args.Length == 4 && args[0] == "--update" && int.TryParse(args[2], out var pid))
            {
                try
                {
                    Process.GetProcessById(pid).WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The client has already exited.
                }
                Process.Start(args[3], "/updated");
                return 0;
            }
            return 2;
        }
    }
}
