/*
 * A toast panel: its content beside a close button. Clicking the close button raises Close; the
 * toast's owner decides what closing means.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dratavo.Wpf.Themes;

namespace Dratavo.Wpf.Controls
{
    public class Toast : ContentControl
    {
        /// <summary>
        /// OnButtonClick recognises the close button only by this name, so the name given in the
        /// template and the one checked must stay the same.
        /// </summary>
        private const string CloseButtonName = "PART_Close";

        public Toast()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var close = new FrameworkElementFactory(typeof(ButtonEx), CloseButtonName);
            close.SetValue(DockPanel.DockProperty, Dock.Right);
            close.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
            close.SetValue(ContentProperty, "\u2715");
            panel.AppendChild(close);
            // Appended last so the ContentPresenter fills the space left of the docked close
            // button, since a DockPanel stretches its last child by default.
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var border = new FrameworkElementFactory(typeof(Border));
            // A resource reference rather than a fixed value, so the brush changes when
            // ThemeManager replaces the applied theme.
            border.SetResourceReference(Border.BackgroundProperty, ThemeKeys.ToastBackground);
            border.AppendChild(panel);
            Template = new ControlTemplate(typeof(Toast)) { VisualTree = border };
            SetResourceReference(ForegroundProperty, ThemeKeys.ToastForeground);

            // Click bubbles, so clicks from any button inside the toast, including buttons in its
            // content, arrive here, and the handler filters them by name.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnButtonClick));
        }

        public event EventHandler Close;

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as FrameworkElement;
            if (button == null || button.Name != CloseButtonName)
            {
                return;
            }

            e.Handled = true;
            Close?.Invoke(this, EventArgs.Empty);
        }
    }
}
