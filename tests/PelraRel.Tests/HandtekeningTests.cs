/*
 * Verifies ObvetroBlokjes.Verify for SHA-256 signatures with PKCS#1 padding and a public key in
 * XML form. The matching key is accepted, and it must return false rather than throw for a changed
 * byte, another key pair, and text that is not a key.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PelraRel.Tests
{
    public class HandtekeningTests
    {
        [Fact]
        public void WijzerAlleenMetDeEigenSleutelEnOngewijzigd()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var ander = new RSACryptoServiceProvider(2048))
            {
                var data = Encoding.UTF8.GetBytes("{\"schema\":\"obvetro.blokjes.v1\",\"versie\":\"1.0\"}");
                var sig = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Assert.True(ObvetroBlokjes.Verify(data, sig, rsa.ToXmlString(false)));

                var veranderd = (byte[])data.Clone();
                // Flipping a single bit near the end of the payload is enough to break the
                // signature.
                veranderd[veranderd.Length - 3] ^= 1;
                Assert.False(ObvetroBlokjes.Verify(veranderd, sig, rsa.ToXmlString(false)));
                Assert.False(ObvetroBlokjes.Verify(data, sig, ander.ToXmlString(false)));
                Assert.False(ObvetroBlokjes.Verify(data, sig, "geen sleutel"));
            }
        }
    }
}
