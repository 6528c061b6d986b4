/*
 * The bridge between the client and its HTML front end: the adapters the front end talks to,
 * registered by interface, and the front end's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using Newtonsoft.Json;

namespace Dratavo.Radium.Desktop
{
    public static partial class Laguna
    {
        private static readonly Dictionary<Type, IDesktopAdapter> Adapters = new Dictionary<Type, IDesktopAdapter>();

        /// <summary>The front end's settings, read from SettingsFile when it exists.</summary>
        public static LagunaSettings Settings { get; set; } = File.Exists(SettingsFile)
            ? JsonConvert.DeserializeObject<LagunaSettings>(File.ReadAllText(SettingsFile))
            : new LagunaSettings();

        public static string SettingsFile => Path.Combine(StartupSettings.DataDirectory, "laguna.json");

        /// <summary>Makes adapter the one the front end reaches under TInterface.</summary>
        public static void AddExternalAdapter<TAdapter, TInterface>(TAdapter adapter) where TAdapter : TInterface where TInterface : IDesktopAdapter
        {
            lock (Adapters)
                Adapters[typeof(TInterface)] = adapter;
        }

        /// <summary>The adapter registered under TInterface, or null.</summary>
        public static TInterface GetAdapter<TInterface>() where TInterface : class, IDesktopAdapter
        {
            lock (Adapters)
                return Adapters.TryGetValue(typeof(TInterface), out var adapter) ? (TInterface)adapter : null;
        }

        public static T Config<T>(Func<LagunaSettings, T> read)
        {
            return read(Settings);
        }
    }
}
