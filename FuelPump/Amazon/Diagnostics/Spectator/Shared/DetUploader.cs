/*
 * Base for sending a log file to the event-logging endpoint: subclasses build the HTTP request in
 * CreateRequestAsync, and UploadLogToDet sends it, retries failures and can delete the file once
 * the server accepts it. The HttpClient and app info are checked once and shared by every upload.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using log4net.Util;

namespace Amazon.Diagnostics.Spectator.Shared
{
    public abstract class DetUploader : IDetUploader
    {
        public const string BaseAddress = "https://device-events.example/DeviceEventProxy/DETLogServlet";
        public const char UnixNewLine = '\n';
        protected readonly IAppInfo _appInfo;
        protected readonly HttpClient _httpClient;

        private static readonly Type declaredType = typeof(DetUploader);

        protected DetUploader(HttpClient httpClient, IAppInfo appInfo)
        {
            Require.IsNotNull(httpClient, "httpClient cannot be null");
            Require.IsNotNull(appInfo, "appInfo cannot be null");
            _httpClient = httpClient;
            _appInfo = appInfo;
        }

        public async Task<bool> UploadLogToDet(string fileName, bool deleteFileAfterUploading = true)
        {
            var info = new FileInfo(fileName);
            // A missing file throws, while an empty file returns false without sending anything.
            if (!info.Exists)
            {
                throw new FileNotFoundException();
            }
            if (info.Length == 0)
            {
                return false;
            }

            var httpRequestMsg = await CreateRequestAsync(fileName);
            var fileUploaded = false;

            var counter = 0;
            do
            {
                try
                {
                    if (counter > 0)
                    {
                        // A fresh request is built and the file reread for each retry, since
                        // HttpClient refuses to send the same HttpRequestMessage twice.
                        httpRequestMsg = await CreateRequestAsync(fileName);
                    }
                    var response = await _httpClient.SendAsync(httpRequestMsg);
                    if (response.IsSuccessStatusCode)
                    {
                        fileUploaded = true;
                        if (deleteFileAfterUploading)
                        {
                            // If deletion throws, fileUploaded is already true, so the loop still
                            // ends and returns true.
                            File.Delete(fileName);
                        }
                    }
                }
                catch (HttpRequestException e)
                {
                    // Transport errors end the upload at once; other exceptions, including the one
                    // SendAsync throws for a null request from CreateRequestAsync, fall through
                    // and are retried.
                    LogLog.Error(declaredType, "Http Exception {0} while trying to upload Pmet", e);
                    return false;
                }

                catch (Exception e)
                {
                    LogLog.Error(declaredType, "Exception {0} while trying to upload Pmet", e);
                }

                ++counter;
                // At most four attempts with 2-second waits between: the fourth failure makes
                // counter 4 and returns false.
                if (!fileUploaded && counter > 3)
                {
                    return false;
                }

                if (!fileUploaded)
                {
                    await Task.Delay(2000);
                }

            } while (!fileUploaded);

            return true;
        }

        public abstract Task<HttpRequestMessage> CreateRequestAsync(string filePath);

    }
}
