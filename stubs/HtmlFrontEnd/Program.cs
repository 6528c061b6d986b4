/*
 * Stand-in for the client's HTML front end as the desktop client starts it: a program of its own
 * that would render the client's UI and talk to the client through Laguna. It renders nothing and
 * lives until the client that started it (the process id after --parent) exits, then exits with 0.
 */
using System;
using System.Diagnostics;

namespace HtmlFrontEnd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var parent = Array.IndexOf(args, "--parent");
            if (parent >= 0 && parent + 1 < args.Length && int.TryParse(args[parent + 1], out var pid))
            {
                try
                {
                    Process.GetProcessById(pid).WaitForExit();
                }
                catch (ArgumentException)
                {
                    // The client has already exited.
                }
            }
            return 0;
        }
    }
}
