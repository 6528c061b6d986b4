using System;
using System.Collections.ObjectModel;
using System.Linq;
using Dratavo.Radium.Desktop.Models.Toasts;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>
    /// The toasts the front end has the client show, and the clicks on them sent back. The front end
    /// calls in on the UI thread.
    /// </summary>
    public class ToastsAdapter
    {
        public ObservableCollection<ToastNotificationData> CurrentToasts { get; } = new ObservableCollection<ToastNotificationData>();

        public event EventHandler ToastsUpdated;

        public event EventHandler<ToastButtonClickedEventArgs> ToastButtonClicked;

        /// <summary>Shows the toast, in place of a shown one with the same Id.</summary>
        public void ShowToast(ToastNotificationData toast)
        {
            Remove(toast.Id);
            CurrentToasts.Add(toast);
            ToastsUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void CloseToast(string id)
        {
            Remove(id);
            ToastsUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseToastButtonClicked(string id, ToastButton button)
        {
            ToastButtonClicked?.Invoke(this, new ToastButtonClickedEventArgs(id, button));
        }

        private void Remove(string id)
        {
            foreach (var shown in CurrentToasts.Where(t => t.Id == id).ToList())
                CurrentToasts.Remove(shown);
        }
    }
}
