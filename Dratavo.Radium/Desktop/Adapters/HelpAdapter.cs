/*
 * Forwards errors to whoever subscribes to NotifyAppError, with their type, title and text packed
 * into one event argument.
 */
using System;
using Dratavo.Radium.Desktop.Models.Help;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>Errors the front end shows the user.</summary>
    public class HelpAdapter
    {
        public event EventHandler<AppErrorEventArgs> NotifyAppError;

        public void RaiseNotifyAppError(AppErrorType type, string title, string text)
        {
            // With no subscriber, the null-conditional call does nothing and the error is dropped.
            NotifyAppError?.Invoke(this, new AppErrorEventArgs(type, title, text));
        }
    }
}
