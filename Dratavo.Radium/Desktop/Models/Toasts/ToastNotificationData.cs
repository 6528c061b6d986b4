using System;

namespace Dratavo.Radium.Desktop.Models.Toasts
{
    /// <summary>The parts of a toast the user can click.</summary>
    public enum ToastButton
    {
        Body,
        Close,
        Primary,
        Secondary,
        Tertiary
    }

    /// <summary>A toast the front end asks the client to show: its text and the labels of its three buttons.</summary>
    public class ToastNotificationData
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string PrimaryButtonText { get; set; }
        public string SecondaryButtonText { get; set; }
        public string TertiaryButtonText { get; set; }
    }

    public class ToastButtonClickedEventArgs : EventArgs
    {
        public ToastButtonClickedEventArgs(string id, ToastButton button)
        {
            Id = id;
            Button = button;
        }

        public string Id { get; }
        public ToastButton Button { get; }
    }
}
