using Cryptography;
using Xunit;

namespace Libraries.Tests
{
    public class CryptographerTests
    {
        [Fact]
        public void DecryptGivesBackTheEncryptedText()
        {
            using (var cryptographer = new Cryptographer())
            {
                // A token long enough that the base64 cipher text never holds it by chance.
                var cipherText = cryptographer.Encrypt("{\"access_token\":\"T1secretAccessToken\"}");

                Assert.DoesNotContain("T1secretAccessToken", cipherText);
                Assert.Equal("{\"access_token\":\"T1secretAccessToken\"}", cryptographer.Decrypt(cipherText));
            }
        }
    }
}
