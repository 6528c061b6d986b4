/*
 * Returns the MD5 digest of a string's system-default-encoding bytes as lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace System
{
    public static class HashHelper
    {
        public static String ToHashString(this String content)
        {
            byte[] contentBytes = Encoding.Default.GetBytes(content);
            using (MD5Cng md5 = new MD5Cng())
            {
                contentBytes = md5.ComputeHash(contentBytes);
            }

            StringBuilder sb = new StringBuilder(contentBytes.Length * 2);
            foreach (byte b in contentBytes)
            {
                // Two hex digits per byte, so the result is always 32 characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
