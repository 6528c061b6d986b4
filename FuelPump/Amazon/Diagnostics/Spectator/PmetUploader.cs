/*
 * Turns a metrics log file into a POST request for the event endpoint: a plain-text header and a
 * metadata block with device type, version, region and domain are prefixed to the raw file bytes,
 * and device identity goes into custom HTTP headers. DetUploader calls CreateRequestAsync once per
 * send attempt, so each retry rereads the file. On an I/O error the method logs and returns null
 * instead of a request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.Diagnostics.Spectator.Shared;
using Amazon.Diagnostics.Spectator.Shared.Helpers;
using log4net.Util;

namespace Amazon.Diagnostics.Spectator
{
    public class PmetUploader : DetUploader
    {
        private static readonly Type declaredType = typeof(PmetUploader);
        protected readonly IDomainProvider DomainProvider;

        public PmetUploader(HttpClient httpClient, IAppInfo appInfo, IDomainProvider domainProvider) : base(httpClient, appInfo)
        {
            Require.IsNotNull(domainProvider, "domainProvider cannot be null");
            DomainProvider = domainProvider;
        }

        public override async Task<HttpRequestMessage> CreateRequestAsync(string filePath)
        {
            // The bare file name, without its directory, becomes the key query parameter of the
            // target URI.
            var key = Path.GetFileName(filePath);
            var systemVersion = _appInfo.Version;
            var domain = DomainProvider.GetDomain();
            var region = DomainProvider.GetAmazonOfficialRegion();

            if (!string.IsNullOrWhiteSpace(domain))
            {
                // Removes every occurrence of that fixed word from the domain; a null or blank
                // domain is passed on unchanged.
                domain = domain.Replace("amazon", "");
            }

            try
            {
                using (var logFile = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var metadata =
                        string.Format(
                            "[Metadata]{0}LogType: Metrics{0}DeviceTypeId: {1}{0}{0}[Software Versions]{0}{2}: {3}{0}{0}[States]{0}Region: {4}{0}Domain: {5}{0}{0}[Events]{0}",
                            UnixNewLine, _appInfo.DeviceTypeId, _appInfo.SpectatorName, systemVersion, region, domain);
                    var metadataBytes = Encoding.UTF8.GetBytes(metadata);
                    var logLength = 0L;
                    if (logFile != null && metadataBytes != null)
                    {
                        // Content-Length counts metadata plus file bytes but not the header
                        // itself: a 1000-byte file with 200 bytes of metadata gives 1200.
                        logLength = logFile.Length + metadataBytes.Length;
                    }

                    var headerMsg = string.Format("MFBS/1.0 1{0}Content-Type: Text/Plain{0}Content-Encoding: UTF8{0}Content-Length: {1}{0}{0}{0}", UnixNewLine, logLength);
                    var headerMsgBytes = Encoding.UTF8.GetBytes(headerMsg);

                    var requestHeader = new byte[headerMsgBytes.Length + metadataBytes.Length];
                    Buffer.BlockCopy(headerMsgBytes, 0, requestHeader, 0, headerMsgBytes.Length);
                    Buffer.BlockCopy(metadataBytes, 0, requestHeader, headerMsgBytes.Length, metadataBytes.Length);

                    var logData = new byte[logFile.Length];
                    // The file is read with one ReadAsync call; a short read is only logged, and
                    // the body then carries just the bytes actually read.
                    var bytesRead = await logFile.ReadAsync(logData, 0, (int)logFile.Length);
                    if (bytesRead != logFile.Length)
                    {
                        LogLog.Debug(declaredType, "Did not read entire log file while uploading Pmet");
                    }

                    // Final body order: header, metadata, log data.
                    var buffer = new byte[requestHeader.Length + bytesRead];
                    Buffer.BlockCopy(requestHeader, 0, buffer, 0, requestHeader.Length);
                    Buffer.BlockCopy(logData, 0, buffer, requestHeader.Length, bytesRead);

                    var msg = new HttpRequestMessage(HttpMethod.Post, HttpHelpers.GetUri(key, BaseAddress))
                    {
                        Content = new ByteArrayContent(buffer)
                    };

                    // Device type and firmware version appear both here and in the metadata block;
                    // the serial number only here.
                    msg.Headers.Add("X-DSN", _appInfo.DeviceSerialId);
                    msg.Headers.Add("X-DeviceType", _appInfo.DeviceTypeId);
                    msg.Headers.Add("X-DeviceFirmwareVersion", systemVersion);
                    msg.Headers.Add("X-Content-Type", "KindleLogFormat-1.0");
                    msg.Headers.Add("User-Agent", _appInfo.HttpUserAgentName);
                    return msg;
                }
            }
            catch (IOException ex)
            {
                // FileNotFoundException is an IOException too, so a file removed between calls
                // also yields null here.
                LogLog.Error(declaredType, string.Format("Error while trying to upload {0} to Pmet metrics", filePath),
                    ex);
            }

            return null;
        }
    }
}
