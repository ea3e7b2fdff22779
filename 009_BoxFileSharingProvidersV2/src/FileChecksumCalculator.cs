/*
 * Computes the SHA-1 of a file's contents as a lowercase hexadecimal string. The static method
 * does the work, and the virtual instance method forwards to it so a subclass can override it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Box.FileSharing.Providers.V2
{
    public class FileChecksumCalculator
    {
        public static string ComputeSHA1(string path)
        {
            var sb = new StringBuilder();
            // FileShare.ReadWrite lets the file open even while other handles have it open for
            // reading or writing.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sha = new SHA1CryptoServiceProvider())
                {
                    byte[] bytes = sha.ComputeHash(stream);
                    foreach (byte b in bytes)
                    {
                        // The "x2" format writes two lowercase hex digits per byte, so the 20-byte
                        // hash becomes 40 characters.
                        sb.Append(b.ToString("x2"));
                    }
                }
            }

            return sb.ToString();
        }

        public virtual string ComputeFileSha1(string path)
        {
            return ComputeSHA1(path);
        }
    }
}
