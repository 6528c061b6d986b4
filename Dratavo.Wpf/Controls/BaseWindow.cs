/*
 * The client's window base: property-change notification for bindings to the window itself, and
 * the extended window styles set on its native window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dratavo.Wpf.Controls
{
    /// <summary>The WS_EX_ window styles the client sets.</summary>
    [Flags]
    public enum ExtendedWindowStyles
    {
        ToolWindow = 0x00000080
    }

    public class BaseWindow : Window, INotifyPropertyChanged
    {
        private const int GWL_EXSTYLE = -20;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public BaseWindow()
        {
            ViewManager.Instance.Add(this);
            Closed += (s, e) => ViewManager.Instance.Remove(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The window's native handle; zero until the window has one.</summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }

        /// <summary>Adds style to the native window's extended styles.</summary>
        public void AddWindowStyle(ExtendedWindowStyles style)
        {
            var handle = new WindowInteropHelper(this).EnsureHandle();
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | (int)style);
        }

        /// <summary>Sets field and notifies when the value changed; false when it was equal.</summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
