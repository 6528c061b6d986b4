/*
 * Raises routed events and adds or removes their handlers on any DependencyObject. Each method
 * checks whether the object is a UIElement or a ContentElement, the two WPF types that expose
 * these operations, and calls the matching method. An object that is neither is ignored without an
 * error, so callers get no signal that nothing happened.
 */
using System;
using System.Windows;

namespace Dratavo.Radium.Windows.Controls.NotifyIcon
{
    /// <summary>
    /// Helper methods to work with routed events.
    /// </summary>
    internal static class RoutedEventHelper
    {
        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="target">The target of the event.</param>
        /// <param name="args">The event arguments.</param>
        internal static void RaiseEvent(DependencyObject target, RoutedEventArgs args)
        {
            // UIElement is checked first. A ContentElement such as a Hyperlink or Run takes the
            // second branch, and a null target matches neither.
            UIElement uiTarget = target as UIElement;
            if (uiTarget != null)
            {
                uiTarget.RaiseEvent(args);
            }
            else
            {
                ContentElement ceTarget = target as ContentElement;
                if (ceTarget != null)
                {
                    ceTarget.RaiseEvent(args);
                }
            }
        }

        /// <summary>
        /// Adds the handler to the object.
        /// </summary>
        /// <param name="element">The target element.</param>
        /// <param name="routedEvent">The routed event.</param>
        /// <param name="handler">The handler.</param>
        internal static void AddHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
        {
            // Uses the same dispatch as RaiseEvent. The handler delegate must match the routed
            // event's handler type, which WPF's AddHandler checks at run time.
            UIElement uiElement = element as UIElement;
            if (uiElement != null)
            {
                uiElement.AddHandler(routedEvent, handler);
            }
            else
            {
                ContentElement ceElement = element as ContentElement;
                if (ceElement != null)
                {
                    ceElement.AddHandler(routedEvent, handler);
                }
            }
        }

        /// <summary>
        /// Removes the handler from the element.
        /// </summary>
        /// <param name="element">The target element.</param>
        /// <param name="routedEvent">The routed event.</param>
        /// <param name="handler">The handler.</param>
        internal static void RemoveHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
        {
            // Removing a handler that was never added leaves the element unchanged.
            UIElement uiElement = element as UIElement;
            if (uiElement != null)
            {
                uiElement.RemoveHandler(routedEvent, handler);
            }
            else
            {
                ContentElement ceElement = element as ContentElement;
                if (ceElement != null)
                {
                    ceElement.RemoveHandler(routedEvent, handler);
                }
            }
        }
    }
}
