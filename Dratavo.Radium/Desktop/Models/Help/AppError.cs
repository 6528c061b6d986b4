/*
 * The kinds of error the front end is told of, and the event argument that carries one with its
 * title and text, fixed when it is built.
 */
using System;

namespace Dratavo.Radium.Desktop.Models.Help
{
    public enum AppErrorType
    {
        Unexpected,
        RadiumIncompatibleSoftware
    }

    public class AppErrorEventArgs : EventArgs
    {
        public AppErrorEventArgs(AppErrorType type, string title, string text)
        {
            Type = type;
            Title = title;
            Text = text;
        }

        public AppErrorType Type { get; }
        public string Title { get; }
        public string Text { get; }
    }
}
