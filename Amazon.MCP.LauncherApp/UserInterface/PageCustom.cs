/*
 * Base page shared by the install pages: it tracks an Inactive, ActivatePending, Active state,
 * delays a page's activation until WPF has loaded it, and keeps hub subscriptions that are removed
 * as a group on Deactivate. It also raises PropertyChanged so bindings whose DataContext is the
 * page itself see property updates.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using TinyMessenger; 

using Amazon.MCP.Common.Contracts;
using Serilog;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    /// <summary>
    /// Base class for pages that need a standard External Events interface
    /// </summary>
    public class PageCustom : Page, INotifyPropertyChanged, IDeactivatable
    {
        protected const string LOG_ID = "[GUI]";

        protected enum EState { Active, Inactive, ActivatePending }
        protected EState State { get; private set; } = EState.Inactive;

        /// <summary>
        /// Multicast list of unsubscribe actions built by subscribe, run once and cleared by
        /// Deactivate.
        /// </summary>
        protected Action onDeactivate;

        public IMessengerHub Hub { get; protected set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Error callback set by the page's owner; pages check it for null before calling, except
        /// the lookup failure in the activations.
        /// </summary>
        public Action<string, string, bool> OnError;

        private Action onDeferredActivation;

        /// <summary>
        /// Runs the stored activation once; clearing it keeps it from running again.
        /// </summary>
        private void deferredActivate(object s, RoutedEventArgs e)
        {
            if (onDeferredActivation != null) onDeferredActivation();
            onDeferredActivation = null;
        }

        /// <summary>
        /// Returns true only when the caller may activate now. When already Active it returns
        /// false. When not loaded it stores the replay action and hooks Loaded once; later calls
        /// while still pending keep the first action and its arguments. Once loaded it unhooks the
        /// handler and marks the page Active.
        /// </summary>
        public bool CheckActivate(Action deferredActivateFunc)
        {
            if (State == EState.Active) return false;
            if (!this.IsLoaded)
            {
                if (State != EState.ActivatePending)
                {
                    onDeferredActivation = deferredActivateFunc;
                    this.Loaded += deferredActivate;
                    State = EState.ActivatePending;
                }
                return false;
            }
            else
                this.Loaded -= deferredActivate;
            State = EState.Active;
            return true;
        }

        public bool IsActivated()
        {
            return State == EState.Active;
        }

        /// <summary>
        /// Sets Inactive first, so a later Activate call can pass CheckActivate again, then runs
        /// and drops the collected unsubscribes.
        /// </summary>
        public virtual void Deactivate()
        {
            Log.Information("{LogId} UpdateProgressPage.Deactivate({ThisObj})", LOG_ID, this);
            State = EState.Inactive;
            if (onDeactivate != null) onDeactivate();
            onDeactivate = null;
        }

        public bool IsActive
        {
            get { return State == EState.Active; }
        }

        /// <summary>
        /// Each subscription adds its own unsubscribe to onDeactivate, so every subscription made
        /// while active is undone by the next Deactivate.
        /// </summary>
        protected void subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            var token = Hub.Subscribe(deliveryAction);
            onDeactivate += () => Hub.Unsubscribe<TMessage>(token);
        }

        protected void publish<TMessage>(TMessage msg) where TMessage : class, ITinyMessage
        {
            Hub.Publish(msg);
        }

        public void NotifyPropByName(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter needs no string
        /// argument.
        /// </summary>
        public void NotifyProp([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
