/*
 * WPF helpers for the pages and the window: running work on an element's UI thread and raising a
 * property change.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace Amazon.MCP.LauncherApp.Util
{
    public static class WpfUtil
    {
        /// <summary>
        /// Runs the action on the element's UI thread: at once when called there, otherwise
        /// through its dispatcher, returning when the action has run.
        /// </summary>
        public static void UIInvoke(this DispatcherObject element, Action action)
        {
            if (element.Dispatcher.CheckAccess())
                action();
            else
                element.Dispatcher.Invoke(action);
        }

        public static void Notify(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            handler(sender, new PropertyChangedEventArgs(propertyName));
        }
    }
}
