/*
 * Uploads a named log file, deleting it by default, and reports success.
 */
using System.Threading.Tasks;

namespace Amazon.Diagnostics.Spectator
{
    public interface IDetUploader
    {
        Task<bool> UploadLogToDet(string fileName, bool deleteFileAfterUploading = true);
    }
}
