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
                var cipherText = cryptographer.Encrypt("{\"access_token\":\"T1\"}");

                Assert.DoesNotContain("T1", cipherText);
                Assert.Equal("{\"access_token\":\"T1\"}", cryptographer.Decrypt(cipherText));
            }
        }
    }
}
