using System;
using System.Windows;
using System.Windows.Threading;

namespace Dratavo.Common
{
    /// <summary>
    /// Runs work on the application's UI thread: Invoke waits for it, BeginInvoke queues it. Without
    /// a running application the work runs on the calling thread's dispatcher.
    /// </summary>
    public static class AppHelper
    {
        private static Dispatcher Dispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        public static void Invoke(Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        public static void BeginInvoke(Action action) => BeginInvoke(DispatcherPriority.Normal, action);

        public static void BeginInvoke(DispatcherPriority priority, Action action)
        {
            Dispatcher.BeginInvoke(action, priority);
        }
    }
}
