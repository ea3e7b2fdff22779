/*
 * Encrypts strings with Windows DPAPI bound to the current user, and decrypts them with a fallback
 * to a password-derived AES scheme when DPAPI cannot unprotect the input. Encrypt turns UTF-16
 * text into protected bytes, then Base64. Decrypt reverses this. On any exception it logs and
 * passes the same Base64 string to the string LegacyDecrypt overload. That overload derives a
 * 32-byte key and a 16-byte IV and hands them to the byte-array overload for AES decryption. The
 * class holds no state beyond constants.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Box.GlobalLibrary;

namespace Cryptography {
    public class Cryptographer : IDisposable {
        // password for legacy decryption
        private const string LegacyDecryptPassword = "LEGACY_PASSWORD_PLACEHOLDER";

        #region Public Methods
        /// <summary>
        /// Encrypt the specified clear text for the current user.
        /// </summary>
        /// <param name="clearText">Clear text.</param>
        public string Encrypt(string clearText) {
            // Encoding.Unicode is UTF-16, so "ab" becomes 4 bytes; Decrypt and LegacyDecrypt
            // decode with the same encoding, and changing either side breaks round-trips.
            byte[] cipherText = ProtectedData.Protect(Encoding.Unicode.GetBytes(clearText), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherText);
        }
        public string Decrypt(string cipherText) {
            try {
                byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decrypted);
            } catch (Exception e) {
                // Every exception lands here, including malformed Base64; such input then fails
                // again in LegacyDecrypt, and that second exception reaches the caller.
                Logging.LogException(e, "Could not decrypt, fallback to old method");
                return LegacyDecrypt(cipherText);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Decrypts with key and input vector
        /// </summary>
        /// <returns>The decrypted bytes.</returns>
        /// <param name="cipherData">Cipher data.</param>
        /// <param name="Key">Key.</param>
        /// <param name="IV">Initial vector.</param>
        private byte[] LegacyDecrypt(byte[] cipherData, byte[] Key, byte[] IV) {
            // create memory stream
            MemoryStream ms = new MemoryStream();

            // create Aes object
            // assign the key and the IV
            Aes alg = Aes.Create();
            // The 32-byte key selects AES-256, and the 16-byte IV matches the AES block size; the
            // Aes.Create defaults are CBC with PKCS7 padding.
            alg.Key = Key;
            alg.IV = IV;

            // create decrypting stream
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            // write the encrypted info
            // to the memory stream
            cs.Write(cipherData, 0, cipherData.Length);
            // Closing flushes the final block and strips padding, so a wrong key usually throws
            // here; MemoryStream.ToArray still works after the stream is closed.
            cs.Close();

            // returns decrypted info
            return ms.ToArray();
        }
        /// <summary>
        /// Decrypts the specified string with password + salt, and uses an AES encryption algorithm. MUST ONLY BE USED FOR LEGACY ENCRYPTIONS.
        /// Use other method for current encryptions.
        /// </summary>
        /// <param name="cipherText">Cipher text.</param>
        private string LegacyDecrypt(string cipherText) {
            // convert base64 encoded bytes
            byte[] cipherData = Convert.FromBase64String(cipherText);

            // create PasswordDeriveBytes using the legacy salt, used to decrypt
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(LegacyDecryptPassword, Encoding.ASCII.GetBytes("LEGACY_SALT_PLACEHOLDER"));

            // decrypted data
            byte[] decryptedData = LegacyDecrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
            // The two GetBytes calls read in order from one derived stream, so the IV is the 16
            // bytes after the key; swapping the calls changes both values.
            return Encoding.Unicode.GetString(decryptedData);
        }
        #endregion

        #region IDisposable implementation
        /// <summary>
        /// Empty because the class owns nothing disposable; callers may still wrap it in a using
        /// block.
        /// </summary>
        public void Dispose() {
            // no resources to dispose
        }
        #endregion
    }
}
