/*
 * Runs the commands the client is given as links (twitch://<command>/<argument>), from its command
 * line or from another instance. A command with no handler yet is kept until one registers, so
 * that links given at start-up run once the plug-ins are up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dratavo.Logging;

namespace Dratavo.Radium.Utilities
{
    /// <summary>The link commands of the game library.</summary>
    public static class URICommands
    {
        public const string Scheme = "twitch";
        public const string Install = "fuel-install";
        public const string Launch = "fuel-launch";
        public const string Update = "fuel-update";
        public const string Uninstall = "fuel-uninstall";

        /// <summary>The command and argument of a link of the client's scheme, or false for anything else.</summary>
        public static bool TryParse(string link, out string command, out string argument)
        {
            command = argument = null;
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
                return false;
            command = uri.Host;
            argument = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
            return true;
        }
    }

    public static class CommandProcessor
    {
        private static readonly LogCategory Log = new LogCategory("CommandProcessor");
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, Action<string, bool>> Handlers = new Dictionary<string, Action<string, bool>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<KeyValuePair<string, string>> Queued = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The handler is given the command's argument and whether it was kept from before it
        /// registered. With processQueued, the commands kept for it run now.
        /// </summary>
        public static void Register(string command, Action<string, bool> handler, bool processQueued = true)
        {
            lock (Lock)
                Handlers[command] = handler;
            if (processQueued)
                ProcessQueuedCommands();
        }

        public static void ProcessCommand(string link)
        {
            if (!URICommands.TryParse(link, out var command, out var argument))
            {
                Log.Info($"Not a command: '{link}'");
                return;
            }
            Action<string, bool> handler;
            lock (Lock)
            {
                if (!Handlers.TryGetValue(command, out handler))
                {
                    Queued.Add(new KeyValuePair<string, string>(command, argument));
                    return;
                }
            }
            Run(handler, argument, false);
        }

        /// <summary>Runs the kept commands whose handlers have registered.</summary>
        public static void ProcessQueuedCommands()
        {
            List<KeyValuePair<Action<string, bool>, string>> ready;
            lock (Lock)
            {
                ready = Queued.Where(q => Handlers.ContainsKey(q.Key)).Select(q => new KeyValuePair<Action<string, bool>, string>(Handlers[q.Key], q.Value)).ToList();
                Queued.RemoveAll(q => Handlers.ContainsKey(q.Key));
            }
            foreach (var command in ready)
                Run(command.Key, command.Value, true);
        }

        private static void Run(Action<string, bool> handler, string argument, bool startup)
        {
            try
            {
                handler(argument, startup);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
