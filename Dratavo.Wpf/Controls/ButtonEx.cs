using System.Windows.Controls;

namespace Dratavo.Wpf.Controls
{
    /// <summary>The client's button.</summary>
    public class ButtonEx : Button
    {
    }
}
