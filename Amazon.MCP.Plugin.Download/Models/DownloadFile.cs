/*
 * Downloads one file to a local path by splitting its known size into ranges of at most 128 MiB
 * and requesting each with an HTTP Range header, writing every chunk at its offset in one output
 * stream. StartDownloadTask runs the work on the thread pool and calls downloadAsync, which hands
 * attemptDownload to a retry helper. attemptDownload walks the segments in order through
 * downloadSegment, which checks disk space, gets the response and copies it to disk via
 * readStreamToDisk. Each step overwrites the result code in a DownloadFileResult, and each layer
 * maps its exceptions to result codes. Start, retry, expiry, cancel and progress events go out
 * through the messenger hub, and a failed download tries to remove the partly written file.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Download.Messages;
using Serilog;

using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Download.Models.Enums;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Models
{
    /// <summary>
    /// Holds one file's source, destination, expected size and cancellation token, all fixed at
    /// construction, plus counters that grow as bytes arrive; the segment list is built once from
    /// FileSize in the constructor.
    /// </summary>
    public class DownloadFile
    {
        public IMessengerHub Msg
        {
            get; private set;
        } = null;

        public string Folder
        {
            get; private set;
        } = null;

        public string Dest
        {
            get; private set;
        } = null;

        public string Url
        {
            get; private set;
        } = null;

        public int FileIndex
        {
            get; private set;
        } = 0;

        public int FilesTotal
        {
            get; private set;
        } = 0;

        /// <summary>
        /// Expected byte count; it alone decides the segment layout and the zero-byte shortcut, and
        /// each segment's Range request asks for exactly its share of it.
        /// </summary>
        public long FileSize
        {
            get; private set;
        } = 0;

        /// <summary>
        /// Raised to at least 2 when used, so 0 or 1 become 2 attempts, passed on to the retry
        /// helper as 1 retry.
        /// </summary>
        public int MaxAttempts
        {
            get; private set;
        } = 0;

        /// <summary>
        /// Optional; when null, IsCancelled stays false and the download runs until it completes or
        /// fails.
        /// </summary>
        public CancellationToken? CancellationToken
        {
            get; private set;
        } = null;

        /// <summary>
        /// Sum of the time spent copying response bodies to disk across all segments and attempts;
        /// the wait for response headers is not included.
        /// </summary>
        public long DownloadTotalTimeMs
        {
            get; private set;
        } = 0;

        /// <summary>
        /// Counts every byte read from the network, including bytes from attempts that later
        /// failed.
        /// </summary>
        public long DownloadTotalBytes
        {
            get; private set;
        } = 0;

        public Verification VerificationValue
        {
            get; private set;
        } = null;

        /// <summary>
        /// Read again at each checkpoint rather than cached, so a cancel requested mid-copy is seen
        /// at the next chunk.
        /// </summary>
        public bool IsCancelled => (CancellationToken.HasValue && CancellationToken.Value.IsCancellationRequested);

        /// <summary>
        /// Upper bound per Range request; a 300 MiB file becomes segments of 128, 128 and 44 MiB.
        /// </summary>
        private const long DownloadSegmentSize = 128 * 1024 * 1024; // 128MiB
        /// <summary>
        /// Read timeout in milliseconds for each response stream, so a read that stalls this long
        /// fails instead of waiting indefinitely.
        /// </summary>
        private const int DownloadTimeout = 15000; // 15 Seconds
        /// <summary>
        /// Copy buffer size in KiB, so 32 * 1024 = 32768 bytes at most per Read call.
        /// </summary>
        private const int ReadKbBufferSize = 32;
        /// <summary>
        /// Passed to the retry helper together with the retry count as the per-retry waits.
        /// </summary>
        public readonly int[] RetryWaitSec = { 1, 2, 3 };

        /// <summary>
        /// Built once in the constructor and never rebuilt; it is empty when FileSize is 0 or less.
        /// </summary>
        public List<DownloadFileSegmentContext> DownloadFileSegments { get; private set; }

        public DownloadFile(IMessengerHub msg,
                            string folder,
                            string destPath,
                            string sourceUrl,
                            int maxAttempts,
                            int fileIdx,
                            int filesTotal,
                            long fileSize,
                            Verification validationValue,
                            CancellationToken? cancelToken)
        {
            VerificationValue = validationValue;
            Msg = msg;
            Folder = folder;
            Dest = destPath;
            Url = sourceUrl;
            MaxAttempts = maxAttempts;
            FileIndex = fileIdx;
            FilesTotal = filesTotal;
            FileSize = fileSize;
            CancellationToken = cancelToken;
            // Must follow the FileSize assignment, since generateSegments reads it.
            DownloadFileSegments = generateSegments(DownloadSegmentSize);
        }


        /// <summary>
        /// Carves FileSize into consecutive ranges of at most segmentMaxLength, each starting where
        /// the previous one ended, so the offsets and sizes tile the file with no gap or overlap.
        /// </summary>
        private List<DownloadFileSegmentContext> generateSegments(long segmentMaxLength)
        {
            List<DownloadFileSegmentContext> output = new List<DownloadFileSegmentContext>();
            long totalBytes = FileSize;
            int segmentIdx = 0;
            while (totalBytes > 0)
            {
                // The last segment takes whatever remains, e.g. 44 MiB of a 300 MiB file.
                long currSegmentSize = Math.Min(segmentMaxLength, totalBytes);
                output.Add(new DownloadFileSegmentContext()
                {
                    Idx = segmentIdx++,
                    File = this,
                    Offset = output.Count == 0 ? 0 : output[output.Count - 1].Offset + output[output.Count - 1].Size,
                    Size = currSegmentSize
                });
                totalBytes -= currSegmentSize;
            }
            return output;
        }

        /// <summary>
        /// Returns only the file-name part of Dest for log messages, or null if Path rejects Dest,
        /// so logging never throws here.
        /// </summary>
        public string TryGetDestFileName()
        {
            try
            {
                return Path.GetFileName(Dest);
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Runs the whole download as a thread pool task; the callback receives the same result
        /// object the task returns and runs on that pool thread before the task completes.
        /// </summary>
        public Task<DownloadFileResult> StartDownloadTask(Action<DownloadFileResult> callbackOnComplete)
        {
            return Task.Run(async () =>
            {
                Msg.Publish(new MessageDownloadFileStarted(this, Folder, Dest, Url));
                DownloadFileResult ret = await downloadAsync();

                // Checked again after downloadAsync, so a cancel that arrives after a result was
                // set still overrides it and is published here.
                if (IsCancelled)
                {
                    Msg.Publish(new MessageDownloadFileCanceled(this, Folder, Dest, Url));

                    ret.Result = EDownloadResult.Canceled;
                }

                callbackOnComplete(ret);

                return ret;
            });
        }

        private async Task<DownloadFileResult> downloadAsync()
        {
            // At least two attempts in total; the helper receives the count minus one as retries.
            int maxAttempts = Math.Max(2, MaxAttempts);
            DownloadFileResult ret = new DownloadFileResult()
            {
                Result = EDownloadResult.Inactive,
                File = this,
            };

            // A zero-size file has no segments, so the range loop would write nothing; the file is
            // created directly instead.
            if (ret.File.FileSize == 0)
            {
                Log.Information($"[DWN] Creating zero byte file at {Dest}");
                tryCreateZeroLengthFile(ref ret);
            }
            else
            {
                int segmentIdx = 0;
                bool hasFileBeenCreated = await LogicUtilities.DoWithRetryAsync(async (attempt) =>
                {
                    // The lambda returns attemptDownload's flag, which is true when the result
                    // needs no mid-job retry, including early parameter failures.
                    return attemptDownload(attempt, segmentIdx, ref ret);

                }, maxAttempts-1, RetryWaitSec , CancellationToken);

                // Cancellation overrides whatever code the last attempt left.
                if (IsCancelled)
                {
                    ret.Result = EDownloadResult.Canceled;
                }
                else if (!ret.IsSuccess)
                {
                    try
                    {
                        // Only failed downloads that were not cancelled delete Dest here; deletion
                        // errors are logged, not rethrown, so the result code survives.
                        if (File.Exists(Dest))
                        {
                            File.Delete(Dest);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[DWN] Couldn't clean up file");
                    }
                    Log.Warning($"[DWN] DownloadPlugin.downloadAsync failed with: {ret.Result}");
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes an empty file at Dest, creating or truncating it; any exception is mapped to a
        /// result code instead of escaping.
        /// </summary>
        private bool tryCreateZeroLengthFile(ref DownloadFileResult ret)
        {
            try
            {
                File.WriteAllBytes(Dest, new byte[0]);
                ret.Result = EDownloadResult.Success;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"[DWN] Couldn't create empty file at '{Dest}'");
                ret.Result = translateExceptionToDownloadResult(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps file system exceptions to result codes; derived types fall into their base checks,
        /// so ArgumentNullException becomes PathInvalid and any other IOException ends as
        /// FileWriteError.
        /// </summary>
        private EDownloadResult translateExceptionToDownloadResult(Exception ex)
        {
            /* Exceptions related to Paths */
            if (ex is PathTooLongException) { return EDownloadResult.PathInvalid; }
            if (ex is DirectoryNotFoundException) { return EDownloadResult.PathInvalid; }
            if (ex is UnauthorizedAccessException) { return EDownloadResult.DeniedFileSystem; }
            if (ex is NotSupportedException) { return EDownloadResult.PathInvalid; }
            if (ex is ArgumentException) { return EDownloadResult.PathInvalid; }
            if (ex is System.Security.SecurityException) { return EDownloadResult.DeniedFileSystem; }

            /* Default */
            return EDownloadResult.FileWriteError;
        }

        /// <summary>
        /// Makes one pass over the segments from segmentIdx to the end, writing into Dest through
        /// one stream; index 0 opens with Create, which truncates an earlier partial file, while a
        /// later index reopens the file and keeps the bytes already written.
        /// </summary>
        private bool attemptDownload(int attemptCount, int segmentIdx, ref DownloadFileResult ret)
        {
            String folder = "";
            // A Dest with no directory part, such as a bare file name, leaves folder empty and is
            // rejected below; downloadSegment uses folder to find the drive for its free-space
            // check.
            if (Dest != null) { folder = Path.GetDirectoryName(Dest); }

            if (Url == null)
            {
                Log.Error($"[DWN] Url missing for file idx '{FileIndex}'");
                ret.Result = EDownloadResult.InvalidParam;
                // Returns true, the same flag as a result that needs no mid-job retry.
                return true;
            }

            if (string.IsNullOrEmpty(folder))
            {
                Log.Error($"[DWN] Target Folder invalid for file '{Url}'");
                ret.Result = EDownloadResult.PathInvalid;
                return true;
            }

            // Attempt numbers above 1 mark retries; the log shows MaxAttempts as given, not the
            // raised minimum.
            if (attemptCount > 1)
            {
                Log.Warning($"[DWN] Download failed: Retry attempt {attemptCount} of {MaxAttempts}");
                Msg.Publish(new MessageDownloadFileRetried(this, folder, Dest, Url));
            }

            try
            {
                bool isPartialDownload = segmentIdx > 0;
                using (FileStream outStream = new FileStream(Dest, isPartialDownload ? FileMode.Open : FileMode.Create, FileAccess.Write))
                {
                    long passBytes = 0;
                    for (; segmentIdx < DownloadFileSegments.Count; segmentIdx++)
                    {
                        if (IsCancelled)
                        {
                            ret.Result = EDownloadResult.Canceled;
                            return true;
                        }

                        var segment = DownloadFileSegments[segmentIdx];
                        // Each segment's result replaces ret, so after the loop ret holds the last
                        // segment's code, with the bytes of this whole pass.
                        ret = downloadSegment(outStream, folder, segment, DownloadFileSegments.Count);
                        passBytes += ret.BytesDownloaded;
                        ret.BytesDownloaded = passBytes;

                        // A failed segment stops the pass, and later segments are not requested.
                        if (!ret.IsSuccess) { break; }
                    }

                    outStream.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Couldn't write file '{TryGetDestFileName()}'");
                ret.Result = EDownloadResult.Unknown;
            }

            // WantsMidJobRetry decides whether the code is worth retrying; the flag is inverted so
            // that true marks this attempt as final.
            return !ret.Result.WantsMidJobRetry();
        }

        /// <summary>
        /// Downloads one segment: it checks free space, requests exactly the segment's byte range,
        /// then copies the body to the segment's offset in outStream, returning a new result that
        /// covers that segment alone.
        /// </summary>
        private DownloadFileResult downloadSegment(FileStream outStream, string folder, DownloadFileSegmentContext segment, int segmentCount)
        {
            DownloadFileResult ret = new DownloadFileResult()
            {
                Result = EDownloadResult.Inactive,
                File = this,
            };

            // Compares only this segment's size with the free space on the drive holding folder,
            // so a 128 MiB segment needs 128 MiB free at that moment.
            bool isSegmentTooBig = segment.Size > new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace;
            if (isSegmentTooBig)
            {
                Log.Error($"[DWN] Out of disk space (want: {segment.Size}, have: {new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace})");
                ret.Result = EDownloadResult.OutOfSpace;
                return ret;
            }

            /* Create download request and configure segement range */
            HttpWebRequest webRequest = WebRequest.CreateHttp(Url);
            // Idx is zero-based, so the first of three segments logs as 1 of 3.
            Log.Information($"[DWN] DownloadSegment '{segment.File?.TryGetDestFileName()}' {segment.Idx + 1} of {segmentCount} ({segment.Offset}+{segment.Size} of {FileSize})");
            // The range end is inclusive, hence the minus one: offset 0 with size 134217728
            // requests bytes 0 to 134217727.
            webRequest.AddRange(segment.Offset, segment.Offset + segment.Size - 1);


            /* Process request and handle exceptions */
            WebResponse response = tryGetResponseAndHandleErrors(webRequest, folder, ref ret);
            // A cancel seen here turns any other code into Canceled and releases the connection.
            if (IsCancelled || ret.Result == EDownloadResult.Canceled)
            {
                if (response != null) { response.Close(); }
                ret.Result = EDownloadResult.Canceled;
            }
            if (ret.Result == EDownloadResult.Forbidden)
            {
                Log.Error($"[DWN] Critical download failure encountered while downloading from '{Url}' '{ret.Result}'");
                if (response != null) { response.Close(); }
                return ret;
            }

            // A server that ignores the range answers with the file from its start, which belongs
            // only at offset 0.
            if (response is HttpWebResponse http && http.StatusCode != HttpStatusCode.PartialContent && segment.Offset > 0)
            {
                Log.Error($"[DWN] Range ignored by '{Url}' ({http.StatusCode})");
                response.Close();
                ret.Result = EDownloadResult.FailureSizeMisMatch;
                return ret;
            }

            /* Download response and write to disk */
            if (response != null) { tryReadResponse(outStream, response, segment, segment.Offset, segment.Size, ref ret); }

            return ret;
        }


        /// <summary>
        /// Copies the response body into outStream at segmentOffset, timing the copy, and turns
        /// every exception into a result code; the response is closed on every path, and any
        /// non-success result tries to delete Dest.
        /// </summary>
        private bool tryReadResponse(FileStream outStream, WebResponse response,
            DownloadFileSegmentContext segment, long segmentOffset, long segmentLength, ref DownloadFileResult result)
        {
            long streamLength = 0;
            try
            {
                // ContentLength is the size of this range's body; it feeds the progress totals, and
                // it is -1 when the server sends no length. The bytes written are added to
                // BytesDownloaded on success.
                streamLength = response.ContentLength;

                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                Stream inStream = response.GetResponseStream();
                bool success = readStreamToDisk(inStream, outStream, segment, segmentOffset, segmentLength, streamLength);
                stopwatch.Stop();

                DownloadTotalTimeMs += stopwatch.ElapsedMilliseconds;

                // Cancellation takes precedence even if every byte arrived.
                if (IsCancelled)
                {
                    result.Result = EDownloadResult.Canceled;
                    success = false;
                }
                else if (success)
                {
                    result.Result = EDownloadResult.Success;
                    result.BytesDownloaded += segment.DownloadProgress;
                }
                else
                {
                    Log.Warning($"[DWN] Download failure for file '{Url}'");
                    result.Result = EDownloadResult.FailureDisconnect;
                }
                return success;
            }
            catch (ArgumentNullException ex)
            {
                // Specific exception types come before their bases, as C# requires: argument types
                // before ArgumentException, file and path types before IOException. Each branch
                // sets a code and rolls back the progress already published.
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (ArgumentException ex)
            {
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (NotSupportedException ex)
            {
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (FileNotFoundException ex)
            {
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (System.Security.SecurityException ex)
            {
                result.Result = EDownloadResult.DeniedFileSystem;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                result.Result = EDownloadResult.PathInvalid;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (PathTooLongException ex)
            {
                // Unlike translateExceptionToDownloadResult, this path gives an over-long path its
                // own PathTooLong code.
                result.Result = EDownloadResult.PathTooLong;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Result = EDownloadResult.DeniedFileSystem;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (IOException ex)
            {
                // Other I/O failures on either stream map to FileWriteError.
                result.Result = EDownloadResult.FileWriteError;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (OperationCanceledException)
            {
                result.Result = EDownloadResult.Canceled;
                Log.Information($"[DWN] Download operation cancelled for file '{Url}'");
                tryPostProcessAfterReadResponseException(segment, streamLength, null);
            }
            catch (WebException ex)
            {
                result.Result = EDownloadResult.NetworkError;
                Log.Warning($"[DWN] WebException detail: '{ex.Status}'");
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            catch (Exception ex)
            {
                result.Result = EDownloadResult.Unknown;
                tryPostProcessAfterReadResponseException(segment, streamLength, ex);
            }
            finally
            {
                // Also runs after success, so the response is released however the copy ended.
                if (response != null) { response.Close(); }

                /* Result is unsuccessful, cleanup partial files. */
                if (!result.IsSuccess)
                {
                    // Cleanup errors are swallowed so the code already chosen stands.
                    try { File.Delete(Dest); }
                    catch (Exception) { /* We tried. */ }
                }
            }
            // Reached only after a caught exception; the normal path returns inside the try.
            return false;
        }

        /// <summary>
        /// Withdraws the progress already published for this segment by publishing its negative,
        /// e.g. -65536 after two full buffers, so listeners' totals drop the lost bytes; then logs
        /// the exception if one is given.
        /// </summary>
        private void tryPostProcessAfterReadResponseException(DownloadFileSegmentContext segment, long streamLength, Exception ex)
        {
            if (segment.DownloadProgress > 0)
            {
                // Unprocess the accumulated segment progress before faulting.
                Msg.Publish(new MessageUpdateOperationProgress(this, Folder, Dest, Url, -(segment.DownloadProgress), 0, streamLength, "Downloading"));
                // Reset so that a second rollback publishes nothing more.
                segment.DownloadProgress = 0;
            }

            if( ex != null )
            {
                Serilog.Log.Warning(ex, $"[DWN] Exception '{ex.GetType()}' msg:'{ex.Message}' during downloading of file '{Dest}'");
            }
        }

        /// <summary>
        /// Sends the request and returns the response, or returns null with a result code set; a
        /// 403 becomes Expired and is published to listeners, and other web failures record their
        /// WebExceptionStatus under SocketError.
        /// </summary>
        private WebResponse tryGetResponseAndHandleErrors(HttpWebRequest webRequest, string folder, ref DownloadFileResult result)
        {
            try
            {
                return webRequest.GetResponse();
            }
            catch (ProtocolViolationException ex)
            {
                result.Result = EDownloadResult.Unknown;
                Log.Error(ex, $"[DWN] ProtocolViolationException detected during download from '{Url}");
            }
            catch (NotSupportedException ex)
            {
                result.Result = EDownloadResult.Unknown;
                Log.Error(ex, $"[DWN] NotSupportedException detected during download from '{Url}");
            }
            catch (WebException ex)
            {
                // A WebException raised while cancelled counts as a cancel, whatever its status.
                if (IsCancelled)
                {
                    Log.Information(ex, $"[DWN] File download cancelled for '{Url}");
                    result.Result = EDownloadResult.Canceled;
                }
                else if (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
                {
                    Log.Warning($"[DWN] MessageDownloadFileExpired @ '{Url}' localTime:'{System.DateTime.Now}'");
                    Msg.Publish(new MessageDownloadFileExpired(this, folder, Dest, Url));
                    result.Result = EDownloadResult.Expired;
                }
                else
                {
                    Log.Warning(ex, $"[DWN] Socket communication failure for '{Url}', '{ex.Status}'");
                    // The status is kept on the result alongside the SocketError code.
                    result.DownloadWebStatus = ex.Status;
                    result.Result = EDownloadResult.SocketError;
                }
                Log.Warning(ex, $"[DWN] WebException '{ex.GetType()}' during download from '{Url}'");
                ex.Response?.Close();
            }
            catch (InvalidOperationException ex)
            {
                Log.Warning(ex, $"[DWN] InvalidOperationException detected during download from '{Url}");
                result.Result = EDownloadResult.Unknown;
            }
            catch (OperationCanceledException)
            {
                Log.Information($"[DWN] Download operation cancelled");
                result.Result = EDownloadResult.Canceled;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, $"[DWN] Exception '{ex.GetType()}' during download from '{Url}'");
                result.Result = EDownloadResult.Unknown;
            }
            return null;
        }

        /// <summary>
        /// Reads exactly readLength bytes in buffer-sized chunks and writes each at readOffset plus
        /// the progress so far, publishing progress per chunk; returns false if the stream ends
        /// early or a cancel is seen, and true once the whole range is written.
        /// </summary>
        private bool readStreamToDisk(Stream inStream, FileStream outStream, DownloadFileSegmentContext segment, long readOffset, long readLength, long streamLength)
        {
            /* Set read timeout to help diagnose stalled download progress */
            inStream.ReadTimeout = DownloadTimeout;

            // Locks on the owning DownloadFile so each seek and its write happen as one unit on
            // the shared output stream.
            object bytesWrittenLock = segment.File;
            byte[] buffer = new byte[ReadKbBufferSize * 1024];

            // Progress restarts at zero on every call, because the whole range is requested again
            // from its start.
            segment.DownloadProgress = 0;
            while (segment.DownloadProgress != readLength)
            {
                // Never asks for more than the range still needs: with 1000 bytes left, 1000 are
                // read instead of 32768; the difference fits in an int because segments are at
                // most 128 MiB.
                int bytesToRead = Math.Min(buffer.Length, (int)(readLength - segment.DownloadProgress));
                var byteCount = inStream.Read(buffer, 0, bytesToRead);
                // Zero bytes means the server closed the body before the full range arrived.
                if (byteCount == 0) { return false; }
                DownloadTotalBytes += byteCount;

                lock (bytesWrittenLock)
                {
                    // Seeking before every chunk places data by absolute position, whatever
                    // position the stream was left at.
                    outStream.Seek(readOffset + segment.DownloadProgress, SeekOrigin.Begin);
                    outStream.Write(buffer, 0, byteCount);
                }
                segment.DownloadProgress += byteCount;
                // Publishes byteCount as the increment along with the running segment total, which
                // tryPostProcessAfterReadResponseException reverses on failure.
                Msg.Publish(new MessageUpdateOperationProgress(this, Folder, Dest, Url, byteCount, segment.DownloadProgress, streamLength, "Downloading"));

                // Checked after each chunk, so a cancel stops the copy within one buffer.
                if (IsCancelled) { return false; }
            }

            return true;
        }
    }
}
