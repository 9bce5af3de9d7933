using System;
using System.Security.Cryptography;

// De handtekening van een wijzer: RSA PKCS#1 v1.5 over SHA-256 van precies de gegeven bytes,
// met de publieke sleutel in XML-vorm (RSA.ToXmlString(false)).
public static class ObvetroBlokjes
{
    /// <summary>False bij elke fout: een onleesbare sleutel telt als een slechte handtekening.</summary>
    public static bool Verify(byte[] data, byte[] sig, string publiek)
    {
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publiek);
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception) { return false; }
    }
}
