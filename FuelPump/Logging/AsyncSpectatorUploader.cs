/*
 * Keeps a queue of log file paths and uploads them one at a time through PmetUploader from a timer
 * callback. On construction, and whenever EnqueuePrevious is called, it lists the files in the
 * base directory that match the pattern, keeps the five that sort last by path, deletes the others
 * and queues those of the five not already waiting. The timer fires once, one second after
 * construction. Each Flush uploads one queued file, if any, and re-arms the timer for another
 * second, whether the upload worked or not.
 * HardcodedDomainProvider gives the uploader fixed domain, marketplace and region values.
 */
using Amazon.Diagnostics.Spectator;
using log4net;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using log4net.Util;
using log4net.Layout.Pattern;
using Amazon.Diagnostics;

namespace FuelPump.Logging
{
    public class HardcodedDomainProvider : IDomainProvider
    {
        public string GetDomain()
        {
            return "domain";
        }

        public string GetMarketplaceId()
        {
            return "twitch";
        }

        public string GetAmazonOfficialRegion()
        {
            return "usa";
        }
    }

    public class AsyncSpectatorUploader
    {
        private static readonly Type declaredType = typeof(AsyncSpectatorUploader);
        private readonly string _basedir;
        private PmetUploader _uploader;
        private HttpClient _client;
        private Timer _timer;
        private string _filePattern;
        private ConcurrentQueue<string> _uploads = new ConcurrentQueue<string>();

        public AsyncSpectatorUploader(IAppInfo appInfo, string basedir, string filePattern)
        {
            _basedir = basedir;
            _filePattern = filePattern;
            _client = new HttpClient(new StandIn.ServiceHostsHandler());
            _uploader = new PmetUploader(_client,
                appInfo,
                new HardcodedDomainProvider());
            EnqueuePrevious();
            // A period of -1 makes the timer one-shot, so repeated uploads depend on Flush calling
            // Change.
            _timer = new Timer(_ => Flush(), null, 1000, Timeout.Infinite);
            
        }

        public void EnqueuePrevious()
        {
            if (!Directory.Exists(_basedir))
            {
                return;
            }
            // Files are sorted by path text in descending order, so "newest" means last in string
            // order, not by file timestamp.
            var existingLogFiles = Directory.GetFiles(_basedir, _filePattern).OrderByDescending(s => s);

            var upload = existingLogFiles.Take(5);

            // Cleanup excess logs, anything that exists, but didn't make the cut for upload
            foreach (var extra in existingLogFiles.Where(l => !upload.Contains(l)))
            {
                try
                {
                    File.Delete(extra);
                }
                catch (Exception e)
                {
                    LogLog.Error(declaredType, $"Failed to delete file {extra}", e);
                }
            }

            foreach (var f in upload)
            {
                // A file that is still waiting in the queue is not queued a second time.
                if (!_uploads.Contains(f))
                    Add(f);
            }

        }

        private void Flush()
        {
            string completedLog = null;
            if (!_uploads.TryDequeue(out completedLog))
            {
                _timer.Change(1000, Timeout.Infinite);
                return;
            }
            try
            {
                // The call blocks the timer thread until the upload task finishes.
                var uploaded = _uploader.UploadLogToDet(completedLog, true).Result;
                if (Program.Metrics != null)
                {
                    // Metrics are optional; the result is counted only when Program.Metrics
                    // exists.
                    Program.Metrics.AddCounter(uploaded ? "LogUploadSucceeded" : "LogUploadFailed");
                }
            }
            catch (Exception e)
            {
                // Errors go to log4net's internal LogLog rather than through the normal loggers.
                LogLog.Error(declaredType, "Failed to upload", e);
                if (Program.Metrics != null)
                {
                    Program.Metrics.AddCounter("LogUploadFailed");
                }
            }
            finally
            {
                _timer.Change(1000, Timeout.Infinite);
            }
        }

        public void Add(string completedLog)
        {
            _uploads.Enqueue(completedLog);
        }
    }
}
