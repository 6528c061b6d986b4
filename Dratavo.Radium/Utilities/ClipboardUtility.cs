using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Dratavo.Logging;

namespace Dratavo.Radium.Utilities
{
    public static class ClipboardUtility
    {
        private static readonly LogCategory Logger = new LogCategory("ClipboardUtility");

        /// <summary>
        /// Puts the text on the clipboard, trying again while another program holds it; false when
        /// it could not. Call on an STA thread.
        /// </summary>
        public static bool Copy(string text)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return true;
                }
                catch (ExternalException ex)
                {
                    if (attempt == 5)
                    {
                        Logger.Warn(ex, "The clipboard stayed busy.");
                        return false;
                    }
                    Thread.Sleep(50);
                }
            }
        }
    }
}
