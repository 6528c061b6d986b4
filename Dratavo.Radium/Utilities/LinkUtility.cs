using System;
using System.Diagnostics;
using Dratavo.Logging;
using Dratavo.Radium.Networking;

namespace Dratavo.Radium.Utilities
{
    public static class LinkUtility
    {
        private static readonly LogCategory Logger = new LogCategory("LinkUtility");

        /// <summary>Opens a web address in the user's browser; anything but http and https is refused.</summary>
        public static void LaunchWebsite(string url)
        {
            if (!HttpHelper.IsValidUrl(url))
            {
                Logger.Warn("Not a web address; not opened.", new { url });
                return;
            }

            Process.Start(new ProcessStartInfo(new Uri(url).AbsoluteUri) { UseShellExecute = true });
        }
    }
}
