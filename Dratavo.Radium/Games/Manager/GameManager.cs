/*
 * Finds the game behaviors, the IGameBehavior exports of the Dratavo.Companion*.dll assemblies
 * beside the client, through MEF, and drives them while their games run. The process manager tells
 * of each program that starts; a game is known by its program's file name, and its install folder
 * is the program's folder. Each start updates the game's behavior, the files that change in that
 * folder reach it while the game runs, and it is told when the program exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Overlay;
using Dratavo.Radium.Overlay.Hooking;

namespace Dratavo.Radium.Games.Manager
{
    public class GameManager : BaseSingleton<GameManager>
    {
        private static readonly LogCategory Log = new LogCategory("GameManager");

        /// <summary>The programs of the games that have behaviors, by game id.</summary>
        private static readonly Dictionary<int, string> GamePrograms = new Dictionary<int, string>
        {
            { 1, "Wow.exe" },
            { 341, "lol.launcher.exe" },
            { 414, "Diablo III.exe" }
        };

        /// <summary>The folders of the running games, by the program's path.</summary>
        private readonly Dictionary<string, FileSystemWatcher> _folderWatchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);

        [ImportMany]
        public IList<IGameBehavior> Behaviors { get; private set; } = new List<IGameBehavior>();

        public void Initialize()
        {
            var folder = Path.GetDirectoryName(typeof(GameManager).Assembly.Location);
            using (var catalog = new DirectoryCatalog(folder, "Dratavo.Companion*.dll"))
            using (var container = new CompositionContainer(catalog))
                container.ComposeParts(this);
            Log.Info($"Game behaviors found: {string.Join(", ", Behaviors.Select(b => b.GetType().Name))}");
            ProcessManager.Instance.Add(new GameProcessWatcher(this));
        }

        private IGameBehavior BehaviorOf(string programPath)
        {
            var program = Path.GetFileName(programPath);
            return Behaviors.FirstOrDefault(b => GamePrograms.TryGetValue(b.GameID, out var name) && name.Equals(program, StringComparison.OrdinalIgnoreCase));
        }

        private void GameStarted(ProcessEventArgs e)
        {
            var path = e.Process.MainModuleFileName;
            var behavior = BehaviorOf(path);
            if (behavior == null)
                return;

            var folder = Path.GetDirectoryName(path);
            Log.Info($"{behavior.GetType().Name}: game started from {folder}");
            lock (behavior)
            {
                lock (_folderWatchers)
                {
                    if (!_folderWatchers.ContainsKey(path))
                    {
                        var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                        watcher.Created += (s, args) => FileChanged(behavior, s, args);
                        watcher.Changed += (s, args) => FileChanged(behavior, s, args);
                        watcher.EnableRaisingEvents = true;
                        _folderWatchers.Add(path, watcher);
                    }
                }
                behavior.Update(folder, folder);
            }
        }

        private void GameStopped(ProcessEventArgs e)
        {
            var path = e.Process.MainModuleFileName;
            var behavior = BehaviorOf(path);
            if (behavior == null)
                return;

            Log.Info($"{behavior.GetType().Name}: game exited");
            lock (behavior)
            {
                lock (_folderWatchers)
                {
                    FileSystemWatcher watcher;
                    if (_folderWatchers.TryGetValue(path, out watcher))
                    {
                        _folderWatchers.Remove(path);
                        watcher.Dispose();
                    }
                }
                behavior.ProcessExited(e);
            }
        }

        private static void FileChanged(IGameBehavior behavior, object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (behavior)
                    behavior.FileChanged(sender, e);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private class GameProcessWatcher : ProcessWatcher
        {
            private readonly GameManager _manager;

            public GameProcessWatcher(GameManager manager)
            {
                _manager = manager;
            }

            public override void ProcessStarted(ProcessEventArgs process) => _manager.GameStarted(process);

            public override void ProcessStopped(ProcessEventArgs process) => _manager.GameStopped(process);
        }
    }
}
