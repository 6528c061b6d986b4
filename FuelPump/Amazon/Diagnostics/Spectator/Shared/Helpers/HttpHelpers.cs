/*
 * Builds an upload URI by adding key=name to the base address's query.
 */
using System;
using System.Net.Http;

namespace Amazon.Diagnostics.Spectator.Shared.Helpers
{
    internal static class HttpHelpers
    {
        public static Uri GetUri(string name, string baseAddress)
        {
            var builder = new UriBuilder(baseAddress);
            var queryString = "key=" + name;
            if (!string.IsNullOrWhiteSpace(builder.Query)) {
                // Query keeps its leading '?', stripped here so it isn't doubled: ?a=1 becomes
                // ?a=1&key=name.
                builder.Query = builder.Query.Substring(1) + "&" + queryString;
            }
            else {
                builder.Query = queryString;
            }

            return builder.Uri;
        }
    }
}
