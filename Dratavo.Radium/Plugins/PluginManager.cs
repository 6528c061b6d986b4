/*
 * Finds the client's plug-ins, the IRadiumPlugin exports of the Dratavo.Radium.Plugins.*.dll
 * assemblies in a folder, through MEF, and loads them once the client signals that it has loaded.
 * Disposing it disposes the plug-ins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Dratavo.Common.Base;
using Dratavo.Logging;

namespace Dratavo.Radium.Plugins
{
    /// <summary>A part of the client that loads with it.</summary>
    public interface IRadiumPlugin
    {
        void Load();
    }

    /// <summary>The plug-in of the game library.</summary>
    public interface IFuelPlugin
    {
    }

    public class PluginsChangedEventArgs : EventArgs
    {
        public PluginsChangedEventArgs(IList<IRadiumPlugin> plugins)
        {
            Plugins = plugins;
        }

        public IList<IRadiumPlugin> Plugins { get; }
    }

    public class PluginManager : BaseSingleton<PluginManager>, IDisposable
    {
        private static readonly LogCategory Log = new LogCategory("PluginManager");

        [ImportMany]
        public IList<IRadiumPlugin> Plugins { get; private set; } = new List<IRadiumPlugin>();

        public event EventHandler<PluginsChangedEventArgs> PluginsChanged;

        /// <summary>Made the plug-ins; disposing it disposes them.</summary>
        private CompositionContainer _container;

        public void LoadPlugins(string folder)
        {
            _container = new CompositionContainer(new DirectoryCatalog(folder, "Dratavo.Radium.Plugins.*.dll"));
            _container.ComposeParts(this);
            Log.Info($"Plugins found: {string.Join(", ", Plugins.Select(p => p.GetType().Name))}");
            PluginsChanged?.Invoke(this, new PluginsChangedEventArgs(Plugins));
        }

        /// <summary>The client has loaded: each plug-in loads, once.</summary>
        public void SignalLoaded()
        {
            foreach (var plugin in Plugins)
            {
                try
                {
                    plugin.Load();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Plugin {plugin} failed to load");
                }
            }
        }

        public void Dispose()
        {
            _container?.Dispose();
        }
    }
}
