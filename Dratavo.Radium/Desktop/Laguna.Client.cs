/*
 * The desktop client's side of Laguna: the adapters the client itself offers the front end, and
 * reading the front end's settings with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dratavo.Logging;
using Dratavo.Radium.Desktop.Adapters;
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;

namespace Dratavo.Radium.Desktop
{
    public static partial class Laguna
    {
        private static readonly LogCategory Log = new LogCategory("Laguna");

        public static WindowAdapter Window { get; } = new WindowAdapter();

        public static SessionAdapter Session { get; } = new SessionAdapter();

        public static HelpAdapter Help { get; } = new HelpAdapter();

        public static ToastsAdapter Toasts { get; } = new ToastsAdapter();

        public static VoiceAdapter Voice { get; } = new VoiceAdapter();

        /// <summary>
        /// The value read from the settings, or defaultValue when reading fails (a setting the front
        /// end has not written yet); failures are logged when logErrors is set.
        /// </summary>
        public static T Config<T>(Func<LagunaSettings, T> read, T defaultValue, bool logErrors = true)
        {
            try
            {
                return read(Settings);
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Log.Warn(ex, "Setting not read; using the default.");
                }
                return defaultValue;
            }
        }

        /// <summary>The client has started: every registered adapter sends the front end its state.</summary>
        public static void RadiumInitialized()
        {
            List<IDesktopAdapter> adapters;
            lock (Adapters)
                adapters = Adapters.Values.ToList();

            foreach (var adapter in adapters)
            {
                try
                {
                    adapter.Initialize();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Adapter {adapter} failed to initialize");
                }
            }
        }
    }
}
