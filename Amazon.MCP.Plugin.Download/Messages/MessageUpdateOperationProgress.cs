/*
 * Reports an operation's progress for one file, carrying the byte delta, bytes received so far,
 * total bytes and a free-form operation name alongside the base message's folder, file and URL.
 */
namespace Amazon.MCP.Plugin.Download.Messages
{
    public class MessageUpdateOperationProgress : DownloadMessage
    {
        public MessageUpdateOperationProgress(
              object sender
            , string folder
            , string file
            , string url
            , long bytesDelta
            , long bytesReceived
            , long bytesTotal
            , string operation) : base(sender, folder, file, url)
        {
            // Each value is stored as given; nothing checks that received stays within total or
            // that the delta agrees.
            BytesDelta = bytesDelta;
            BytesReceived = bytesReceived;
            BytesTotal = bytesTotal;
            Operation = operation;
        }

        public long BytesDelta { get; set; }
        public long BytesReceived { get; set; }
        public long BytesTotal { get; set; }
        public string Operation { get; set; }
    }
}
