/*
 * Registers the client's link scheme under the current user's classes, so that the OS opens such
 * links with the running executable and passes each link as its one argument.
 */
using System.Reflection;
using System.Threading.Tasks;
using Dratavo.Common.Extensions;
using Microsoft.Win32;

namespace Dratavo.Radium.Utilities
{
    /// <summary>Makes the OS open the client's links (twitch://…) with the running client.</summary>
    public static class FileRegistrationUtility
    {
        public static Task ReplaceRegistryKeysAsync()
        {
            return TaskEx.TryRun(() =>
            {
                var exe = Assembly.GetEntryAssembly().Location;
                using (var scheme = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{URICommands.Scheme}"))
                {
                    scheme.SetValue("", $"URL:{URICommands.Scheme} Protocol");
                    // An empty "URL Protocol" value is what marks the key as a URL scheme.
                    scheme.SetValue("URL Protocol", "");
                    // Both the path and %1, which becomes the link, are quoted.
                    using (var command = scheme.CreateSubKey(@"shell\open\command"))
                        command.SetValue("", $"\"{exe}\" \"%1\"");
                }
            });
        }
    }
}
