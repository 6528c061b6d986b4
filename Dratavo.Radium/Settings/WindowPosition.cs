namespace Dratavo.Radium.Settings
{
    /// <summary>Where a window's top-left corner is on the screen; 0,0 stands for "not set".</summary>
    public class WindowPosition
    {
        public double Left { get; set; }
        public double Top { get; set; }

        public bool IsDefault() => Left == 0.0 && Top == 0.0;

        public bool IsEqualTo(WindowPosition other) => other != null && Left == other.Left && Top == other.Top;
    }
}
