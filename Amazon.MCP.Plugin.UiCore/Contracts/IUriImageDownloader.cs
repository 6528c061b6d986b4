/*
 * Contract for loading an image from a URI and signalling when loading ends.
 */
using System;
using System.Windows.Media.Imaging;

namespace Amazon.MCP.Plugin.UiCore.Contracts
{
    public interface IUriImageDownloader
    {
        BitmapImage TryGetImageFromUri(Uri desiredUri, Action postAction);
    }
}
