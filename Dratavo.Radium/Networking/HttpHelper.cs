using System;

namespace Dratavo.Radium.Networking
{
    public static class HttpHelper
    {
        /// <summary>True for a well-formed absolute http or https URL.</summary>
        public static bool IsValidUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
