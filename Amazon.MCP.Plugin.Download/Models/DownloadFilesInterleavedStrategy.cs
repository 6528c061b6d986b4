/*
 * Reorders the files to download so the largest and smallest remaining files take turns, which
 * mixes big and small transfers in the queue.
 */
using System.Collections.Generic;
using Amazon.MCP.Common.Utilities;
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Models
{
    public class DownloadFilesInterleavedStrategy : Singleton<DownloadFilesInterleavedStrategy>, IDownloadOrderStrategy
    {
        public void SortFileOrder(List<ManifestFile> filesToDownload)
        {
            // Sorts by content length, ascending, before interleaving.
            filesToDownload.Sort((ManifestFile a, ManifestFile b) => a.Content.Length.CompareTo(b.Content.Length));

            List<ManifestFile> unsortedFiles = new List<ManifestFile>(filesToDownload);
            filesToDownload.Clear();

            // Even positions take the largest remaining file and odd positions the smallest, so
            // sizes 1, 2, 3, 4, 5 come out as 5, 1, 4, 2, 3.
            while (unsortedFiles.Count > 0)
            {
                // even
                if (filesToDownload.Count % 2 == 0)
                {
                    var last = unsortedFiles.Count - 1;
                    filesToDownload.Add(unsortedFiles[last]);
                    unsortedFiles.RemoveAt(last);
                }
                else
                {
                    filesToDownload.Add(unsortedFiles[0]);
                    unsortedFiles.RemoveAt(0);
                }
            }
        }
    }
}
