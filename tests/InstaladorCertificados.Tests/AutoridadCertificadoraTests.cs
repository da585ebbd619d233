/*
 * Exercises AutoridadCertificadora against a live CA service: the type query, a refused PIN, and
 * the full sequence of building a PKCS#10, sending it for signing and installing the returned
 * PKCS#7. Request numbers and PINs must match lines in the service's solicitudes.txt. The install
 * test removes what it added to the current user's My and CertificateAuthority stores.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using InstaladorCertificados.CA;
using Xunit;

namespace InstaladorCertificados.Tests
{
    /// <summary>
    /// Against the stand-in CA that tests/run starts; its URL comes in AUTORIDAD_CERTIFICADORA_URL.
    /// </summary>
    public class AutoridadCertificadoraTests
    {
        /// <summary>
        /// Read once per test class; if the variable is unset, new Uri(null) throws and every test
        /// in the class fails.
        /// </summary>
        private static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("AUTORIDAD_CERTIFICADORA_URL"));

        [Fact]
        public void GetTipoCertificadoAnswersTheTypeOnFile()
        {
            // The service answers the type as text, which GetTipoCertificado trims and parses by
            // enum name, so the data file must hold exactly "Completo" for this request.
            Assert.Equal(TipoCertificado.Completo,
                AutoridadCertificadora.GetTipoCertificado(Endpoint, "2345-6-7890-1-1111-K", "abcdef12"));
        }

        [Fact]
        public void WrongPinIsRefusedWithTheCaMessage()
        {
            var e = Assert.Throws<AutoridadCertificadoraException>(
                () => AutoridadCertificadora.GetTipoCertificado(Endpoint, "2345-6-7890-1-1111-K", "otropin"));
            // Post turns the 403 body into the exception message unchanged, so the service's own
            // text is what is compared.
            Assert.Equal("PIN incorrecto.", e.Message);
        }

        [Fact]
        public void PageSequenceInstallsTheSignedCertificateWithItsKey()
        {
            // The subject sent is empty; the service writes the subject from its data file into
            // the issued certificate, which is why it is looked up below by "Ana Pérez".
            var subject = Crypto.CreateDistinguishedName(new List<KeyValuePair<string, string>>());
            using var key = new RSACryptoServiceProvider(2048);
            var pkcs10 = Crypto.GeneratePkcs10(subject, key);

            var pkcs7 = AutoridadCertificadora.SendRequest(Endpoint, "1234-5-6789-K-0000-1", "123456", pkcs10);
            AutoridadCertificadora.ImportCertificate(pkcs7, key);

            var cms = new SignedCms();
            cms.Decode(pkcs7);
            var emisor = Assert.Single(cms.Certificates.Find(X509FindType.FindBySubjectDistinguishedName,
                "CN=Autoridad Certificadora de Prueba", false));
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            using var ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            ca.Open(OpenFlags.ReadWrite);
            var emitido = Assert.Single(cms.Certificates.Find(X509FindType.FindByIssuerDistinguishedName, emisor.Subject, false)
                .Find(X509FindType.FindBySubjectName, "Ana Pérez", false));
            var instalado = Assert.Single(my.Certificates.Find(X509FindType.FindByThumbprint, emitido.Thumbprint, false));
            // Both removals come before the key assertions, so a failing assertion there does not
            // leave the certificates in the stores.
            my.Remove(instalado);
            Assert.Single(ca.Certificates.Find(X509FindType.FindByThumbprint, emisor.Thumbprint, false));
            ca.Remove(emisor);

            Assert.True(instalado.HasPrivateKey);
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), instalado.PublicKey.ExportSubjectPublicKeyInfo());
        }

        [Fact]
        public void ImportCertificateRefusesAChainWithoutTheKey()
        {
            var subject = Crypto.CreateDistinguishedName(new List<KeyValuePair<string, string>>());
            using var key = new RSACryptoServiceProvider(2048);
            using var otra = new RSACryptoServiceProvider(2048);
            var pkcs7 = AutoridadCertificadora.SendRequest(Endpoint, "1234-5-6789-K-0000-1", "123456",
                Crypto.GeneratePkcs10(subject, key));

            // The PKCS#7 holds no certificate with the public key of otra, so ImportCertificate
            // throws before opening any store.
            Assert.Throws<AutoridadCertificadoraException>(() => AutoridadCertificadora.ImportCertificate(pkcs7, otra));
        }
    }
}
