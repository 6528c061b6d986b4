using System.Linq;
using System.Reflection;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Games.Manager;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Plugins;

namespace Dratavo.Radium.Core
{
    /// <summary>Every library the client is built on loads: none is missing or damaged.</summary>
    public class FilesStartupTask : StartupTask
    {
        public FilesStartupTask() : base(EStartupTask.Files)
        {
        }

        protected override bool Execute()
        {
            var client = Assembly.GetEntryAssembly() ?? typeof(FilesStartupTask).Assembly;
            return client.GetReferencedAssemblies().All(name => Assembly.Load(name) != null);
        }
    }

    /// <summary>The machine is on a network.</summary>
    public class ConnectionStartupTask : StartupTask
    {
        public ConnectionStartupTask() : base(EStartupTask.Connection)
        {
        }

        protected override bool Execute() => NetworkManager.Instance.CheckConnection();
    }

    /// <summary>The game manager, with the game behaviors and their data, is up.</summary>
    public class DatabasesStartupTask : StartupTask
    {
        public DatabasesStartupTask() : base(EStartupTask.Databases)
        {
        }

        protected override bool Execute()
        {
            GameManager.Instance.Initialize();
            return true;
        }
    }

    /// <summary>The client's plug-ins beside it are found and composed; they load once its window is up.</summary>
    public class PluginsStartupTask : StartupTask
    {
        public PluginsStartupTask() : base(EStartupTask.Plugins)
        {
        }

        protected override bool Execute()
        {
            PluginManager.Instance.LoadPlugins(RadiumApp.ApplicationPath);
            return true;
        }
    }
}
