/*
 * Undoes the system DPI scaling for its child once the decorator is loaded, so the child is drawn
 * at the same pixel size at any DPI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Dratavo.Radium.Windows.Helpers
{
    public class DpiDecorator : Decorator
    {
        public DpiDecorator()
        {
            Loaded += (s, e) =>
            {
                var presSource = PresentationSource.FromVisual(this);
                if (presSource == null ||
                    presSource.CompositionTarget == null)
                {
                    return;
                }
                Matrix m = presSource.CompositionTarget.TransformToDevice;
                // TransformToDevice maps device-independent units to pixels; at 144 DPI M11 and
                // M22 are 1.5, giving a scale of about 0.667 that cancels it.
                var dpiTransform = new ScaleTransform(1 / m.M11, 1 / m.M22);
                if (dpiTransform.CanFreeze)
                {
                    dpiTransform.Freeze();
                }
                LayoutTransform = dpiTransform;
            };
        }
    }
}
