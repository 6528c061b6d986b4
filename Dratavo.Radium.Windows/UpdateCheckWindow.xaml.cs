/*
 * Status window whose single bound text starts as "Checking for updates..." and can be replaced at
 * construction or later through Status. Setting Status goes through SetField, which writes the
 * field and raises PropertyChanged only when the new value differs, so the bound TextBlock
 * refreshes only on real changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;

namespace Dratavo.Radium.Windows
{
    /// <summary>
    /// Interaction logic for UpdateCheckWindow.xaml
    /// </summary>
    public partial class UpdateCheckWindow : Window, INotifyPropertyChanged
    {
        private string _status = "Checking for updates...";

        public UpdateCheckWindow(string status = null)
        {
            InitializeComponent();

            DataContext = this;

            // A null argument keeps the default text, while an empty string replaces it.
            if (status != null)
            {
                Status = status;
            }
        }

        public String Status
        {
            get { return this._status; }
            // Assigning an equal string raises no event, because strings compare by value.
            set { this.SetField(ref this._status, value, "Status"); }
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// Event raised when a property has changed.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the current delegate list of PropertyChanged, which is null while no handler is
        /// attached.
        /// </summary>
        protected PropertyChangedEventHandler PropertyChangedHandler
        {
            get { return this.PropertyChanged; }
        }

        /// <summary>
        /// Checks if a property already matches a desired value. Sets the property and
        /// notifies listeners only when necessary.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="field">Reference to a property with both getter and setter.</param>
        /// <param name="value">Desired value for the property.</param>
        /// <param name="propertyName">The name of the property that has changed.</param>
        /// <returns>True if the property was changed, false if the value remained the same.</returns>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            // EqualityComparer<T>.Default uses IEquatable<T> when T implements it and Equals
            // otherwise, so reference types without an override compare by identity.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Checks if a property already matches a desired value. Sets the property and
        /// notifies listeners only when necessary.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="field">Reference to a property with both getter and setter.</param>
        /// <param name="value">Desired value for the property.</param>
        /// <param name="propertyNames">The name of the properties that have changed.</param>
        /// <returns>True if the property was changed, false if the value remained the same.</returns>
        protected bool SetField<T>(ref T field, T value, params string[] propertyNames)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // One change raises one event per listed name, in the order given. An empty list
            // updates the field silently but still returns true.
            foreach (var name in propertyNames)
            {
                this.OnPropertyChanged(name);
            }
            return true;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            var eh = this.PropertyChanged;
            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
