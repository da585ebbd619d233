/*
 * Checks Etoken.ImportCertificate on a PKCS#11 token: a holder certificate and its CA, exported as
 * a PKCS#7, are imported twice and each must end up as exactly one certificate object with the
 * expected label and serial. A library path that does not exist must give the not-installed
 * message. CertificateObjects reads the token back through its own session, opened after the
 * import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using InstaladorCertificados.CA;
using InstaladorCertificados.Properties;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Xunit;

namespace InstaladorCertificados.Tests
{
    /// <summary>
    /// On the SoftHSM2 token that tests/run sets up, with ETOKEN_PKCS11 pointing at its library. One class: the
    /// setting is process-wide.
    /// </summary>
    public class EtokenTests
    {
        [Fact]
        public void ChainLandsOnceAsCertificateObjects()
        {
            using var caKey = RSA.Create(2048);
            using var ca = new CertificateRequest("CN=CA Token", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1));
            using var key = RSA.Create(2048);
            // Serial 0x0100: reversed, its bytes would begin with a redundant 0x00.
            using var titular = new CertificateRequest("CN=Titular Token", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
                    DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), new byte[] { 0x01, 0x00 });
            // A certificates-only PKCS#7, the same form the CA service returns.
            var pkcs7 = new X509Certificate2Collection { titular, ca }.Export(X509ContentType.Pkcs7);

            Etoken.ImportCertificate(pkcs7);
            // The second import must not add copies: each certificate is looked up below with
            // Assert.Single.
            Etoken.ImportCertificate(pkcs7);

            foreach (var (certificate, label) in new[] { (titular, "Titular Token"), (ca, "CA Token") })
            {
                var objeto = Assert.Single(CertificateObjects(certificate.RawData));
                Assert.Equal(label, objeto[0].GetValueAsString());
                // The label expected is the CN, and the serial a DER INTEGER of the big-endian
                // serial bytes; for the holder, 0x01 0x00 encodes as 02 02 01 00.
                Assert.Equal(new DerInteger(certificate.SerialNumberBytes.ToArray()).GetDerEncoded(), objeto[1].GetValueAsByteArray());
            }
        }

        [Fact]
        public void MissingLibraryGivesEtokenNoInstalado()
        {
            var library = Environment.GetEnvironmentVariable("ETOKEN_PKCS11");
            Environment.SetEnvironmentVariable("ETOKEN_PKCS11", "/no/existe/libeTPKCS11.so");
            try
            {
                // An empty PKCS#7 is passed, so the assertion holds only if the missing library is
                // reported ahead of any failure over the input.
                var e = Assert.Throws<AutoridadCertificadoraException>(() => Etoken.ImportCertificate(Array.Empty<byte>()));
                Assert.Equal(Resources.mensajeEtokenNoInstalado, e.Message);
            }
            finally
            {
                // Restoring the path matters because the other test reads ETOKEN_PKCS11 in this
                // same process.
                Environment.SetEnvironmentVariable("ETOKEN_PKCS11", library);
            }
        }

        /// <summary>
        /// CKA_LABEL and CKA_SERIAL_NUMBER of each certificate object on the token whose CKA_VALUE is the DER given.
        /// </summary>
        private static List<List<IObjectAttribute>> CertificateObjects(byte[] der)
        {
            var factories = new Pkcs11InteropFactories();
            using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories,
                Environment.GetEnvironmentVariable("ETOKEN_PKCS11"), AppType.SingleThreaded);
            // Assumes the first slot with a token present is the token the import wrote to.
            using var session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadOnly);
            var template = new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, der)
            };
            // Attributes come back in the requested order, so index 0 is CKA_LABEL and 1 is
            // CKA_SERIAL_NUMBER; an empty list means no certificate object has that DER.
            return session.FindAllObjects(template)
                .Select(o => session.GetAttributeValue(o, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_SERIAL_NUMBER }))
                .ToList();
        }
    }
}
