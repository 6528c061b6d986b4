/*
 * Keeps the client's open windows, so that shutdown can close those still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Dratavo.Wpf.Controls
{
    public class ViewManager : IDisposable
    {
        private static readonly Lazy<ViewManager> _instance = new Lazy<ViewManager>(() => new ViewManager());
        private readonly List<Window> _windows = new List<Window>();

        public static ViewManager Instance
        {
            get { return _instance.Value; }
        }

        internal void Add(Window window)
        {
            lock (_windows)
                _windows.Add(window);
        }

        internal void Remove(Window window)
        {
            lock (_windows)
                _windows.Remove(window);
        }

        /// <summary>Closes every open window but the application's main window.</summary>
        public void Dispose()
        {
            List<Window> windows;
            lock (_windows)
                windows = _windows.ToList();

            foreach (var window in windows.Where(w => w != Application.Current?.MainWindow))
            {
                window.Close();
            }
        }
    }
}
