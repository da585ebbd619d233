/*
 * Checks the Crypto helpers by comparing DER encodings, so equality means the same attributes,
 * order and string types rather than just text that looks alike.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using InstaladorCertificados.CA;
using Xunit;

namespace InstaladorCertificados.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void CreateDistinguishedNameKeepsOnlyKnownKeysInInputOrder()
        {
            // "E" and lowercase "cn" are missing from the expected name, so keys are matched by
            // exact case and E is not among those kept.
            var dn = Crypto.CreateDistinguishedName(new List<KeyValuePair<string, string>>
            {
                new("C", "CL"), new("E", "ana@example.com"), new("CN", "Ana"), new("OU", "TI"),
                new("cn", "minúscula"), new("S", "RM"), new("L", "Santiago"), new("O", "X")
            });

            Assert.Equal(new X500DistinguishedName("C=CL, CN=Ana, OU=TI, S=RM, L=Santiago, O=X").RawData, dn.RawData);
        }

        [Fact]
        public void CreateDistinguishedNameKeepsCommaInsideValue()
        {
            var dn = Crypto.CreateDistinguishedName(new List<KeyValuePair<string, string>>
            {
                new("CN", "Ana"), new("O", "Solicitantes, S.A.")
            });

            // The quoted expected text parses as a single O attribute, so the comma must stay
            // inside the value.
            Assert.Equal(new X500DistinguishedName("CN=Ana, O=\"Solicitantes, S.A.\"").RawData, dn.RawData);
        }

        [Fact]
        public void GeneratePkcs10LoadsBackWithSubjectAndPublicKey()
        {
            using var key = RSA.Create(2048);
            var subject = new X500DistinguishedName("CN=Ana, O=X, C=CL");

            // Loading checks the request's signature by default; SHA512 only sets the hash for
            // anything later signed from the loaded request.
            var request = CertificateRequest.LoadSigningRequest(Crypto.GeneratePkcs10(subject, key),
                HashAlgorithmName.SHA512, signerSignaturePadding: RSASignaturePadding.Pkcs1);

            Assert.Equal(subject.RawData, request.SubjectName.RawData);
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), request.PublicKey.ExportSubjectPublicKeyInfo());
        }
    }
}
