using System.IO;

namespace Dratavo.Common.IO
{
    public static class FileEx
    {
        /// <summary>The file's text, read while another program (a game) may hold it open for writing.</summary>
        public static string ReadAllText(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
