/*
 * Turns an artwork address into a BitmapImage and hands the loading to the injected downloader,
 * first rewriting the address to ask for a resized copy when a width or height is given. The
 * afterLoad callback is always passed along, so the caller is told when loading ends even if there
 * is no address at all.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.UiCore.Contracts;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace Amazon.MCP.Plugin.UiCore.Model
{
    public class GameImageProvider
    {
        private IUriImageDownloader _uriImageDownloader;

        public GameImageProvider(IUriImageDownloader uriImageDownloader)
        {
            _uriImageDownloader = uriImageDownloader;
        }

        public BitmapImage GetImage(string uri, Action afterLoad, int? width = null, int? height = null)
        {
            // A null address gives no image but still fires afterLoad, so callers waiting on it
            // are not left hanging.
            if (uri == null)
            {
                afterLoad();
                return null;
            }

            string desiredUri;

            if (width.HasValue || height.HasValue)
            {
                desiredUri = scaleMsaUri(uri, width, height);
            }
            else
            {
                desiredUri = uri;
            }

            // A malformed or relative address gives no image either, and afterLoad still fires.
            Uri convertedUri;
            if (!Uri.TryCreate(desiredUri, UriKind.Absolute, out convertedUri))
            {
                afterLoad();
                return null;
            }
            return _uriImageDownloader.TryGetImageFromUri(convertedUri, afterLoad);
        }

        /// <summary>
        /// Group 1 runs through the file name stem, group 2 is an optional existing size suffix,
        /// and group 3 is the extension. Anything after the extension, such as a query, is not
        /// kept.
        /// </summary>
        private readonly Regex MSA_REGEX = new Regex(@"(https?://.+\.com[^\.]+)(\._[_A-Z0-9]+_)?\.(png|jpg)");

        private string scaleMsaUri(string msaUri, int? width = null, int? height = null)
        {
            var match = MSA_REGEX.Match(msaUri);

            if (match == Match.Empty)
            {
                // Can't parse URI properly, probably not from MSA. Return original.
                return msaUri;
            }

            var groups = match.Groups;
            if (groups.Count < 2)
            {
                return msaUri;
            }

            // For a name ending abc._SL500_.jpg, with width 200 and height 100, the old suffix is
            // dropped and this builds abc._SX200_._SY100_.jpg.
            var newUri = new StringBuilder(groups[1].Value);

            if (width != null)
            {
                newUri.AppendFormat("._SX{0}_", width);
            }

            if (height != null)
            {
                newUri.AppendFormat("._SY{0}_", height);
            }

            newUri.AppendFormat(".{0}", groups[3]);

            return newUri.ToString();
        }
    }
}
