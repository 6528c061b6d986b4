/*
 * Starts loading an image from a URI into a BitmapImage and makes sure the caller's callback runs
 * when loading finishes, fails, needs no download, or throws. On an exception it returns null
 * instead of an image.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Plugin.UiCore.Contracts;
using Serilog;
using System;
using System.Windows.Media.Imaging;

namespace Amazon.MCP.Plugin.UiCore
{
    public class UriImageDownloader : IUriImageDownloader
    {
        private static bool _sentMetrics;
        private IMetricsPlugin _metrics;

        public UriImageDownloader(IMetricsPlugin metrics)
        {
            _metrics = metrics;
        }

        public BitmapImage TryGetImageFromUri(Uri desiredUri, Action postAction)
        {
            try
            {
                var loadedImage = new BitmapImage();
                loadedImage.BeginInit();
                loadedImage.UriSource = desiredUri;
                loadedImage.DownloadCompleted += (_, __) =>
                {
                    postAction();
                };
                loadedImage.DownloadFailed += (_, __) =>
                {
                    postAction();
                };
                
                loadedImage.EndInit();

                // When EndInit started no download, for example because the image was already
                // available, the download events are not relied on and the callback runs here.
                if (!loadedImage.IsDownloading)
                {
                    postAction();
                }
                return loadedImage;
            }
            catch (Exception ex)
            {
                // _sentMetrics is static, so the counter is sent only for the first failure across
                // all instances. Every failure is still logged.
                if (_metrics != null && !_sentMetrics)
                {
                    _metrics.AddCounter(MetricStrings.SOURCE_Crash, MetricStrings.METRIC_ImageCacheMiss);
                    _sentMetrics = true;
                }
                Log.Error(ex, "[GUI] Exception downloading image from web! URI: " + desiredUri);
                // If we run into problems for some reason we still want to continue running fuel.
                postAction();
            }

            return null;
        }
    }
}
