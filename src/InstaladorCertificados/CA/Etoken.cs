/*
 * Writes the certificates of a binary PKCS#7 bundle onto a hardware token through a PKCS#11
 * library. ImportCertificate loads the library and decodes the bundle. It then opens one
 * read-write session on the first slot that reports a token and uses that session for each
 * certificate. FindCertificate and CreateAttributeList build the same class, subject, ID, issuer
 * and serial attributes, so a certificate written once is matched on a later import and is not
 * written again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using InstaladorCertificados.Properties;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;

namespace InstaladorCertificados.CA
{
    public class Etoken
    {
        /// <summary>
        /// Importa a cadeia de certificados recebida via PKCS7 em um eToken.
        /// </summary>
        /// <param name="pkcs7">Bytes do PKCS7, binárias</param>
        public static void ImportCertificate(byte[] pkcs7)
        {
            // ETOKEN_PKCS11 points at another PKCS#11 library, such as SoftHSM2 where no eToken is present.
            var pkcs11LibraryPath = Environment.GetEnvironmentVariable("ETOKEN_PKCS11") ?? @"c:\Windows\system32\eTPKCS11.dll";
            // The path is checked before loading so that a missing driver gives the localized
            // not-installed message rather than a library load error.
            if (!File.Exists(pkcs11LibraryPath))
            {
                throw new AutoridadCertificadoraException(Resources.mensajeEtokenNoInstalado);
            }

            var pkcs11InteropFactory = new Pkcs11InteropFactories();
            // The using declaration disposes the loaded library when the method returns.
            using var pkcs11Library = pkcs11InteropFactory.Pkcs11LibraryFactory.LoadPkcs11Library(
                pkcs11InteropFactory, pkcs11LibraryPath, AppType.SingleThreaded);

            var signedCms = new SignedCms();
            // Decode throws a CryptographicException on a malformed bundle, and this is not turned
            // into AutoridadCertificadoraException because only Pkcs11Exception is caught below.
            signedCms.Decode(pkcs7);
            var certificates = signedCms.Certificates;

            foreach (var slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
            {
                // The slot list is already filtered to slots with a token present, and the flag is
                // checked again for each slot before a session is opened.
                if (!slot.GetSlotInfo().SlotFlags.TokenPresent) continue;
                // Each session is disposed at the end of its slot's iteration.
                using var session = slot.OpenSession(SessionType.ReadWrite);

                foreach (var certificate in certificates)
                {
                    try
                    {
                        // A certificate already on the token is skipped, so importing the same
                        // chain twice writes each certificate only once.
                        if (FindCertificate(session, certificate)) continue;
                        var certificateAttributes = CreateAttributeList(session, certificate);
                        session.CreateObject(certificateAttributes);
                    }
                    catch (Pkcs11Exception ex)
                    {
                        System.Console.WriteLine(ex.StackTrace);
                        // The first PKCS#11 error stops the import, and certificates written
                        // before it stay on the token.
                        throw new AutoridadCertificadoraException(ex.Message);
                    }
                }

                // Because of this break, only the first slot with a token receives the chain, and
                // any other attached token is left untouched.
                break;
            }
        }

        /// <summary>
        /// Cria uma lista de atributos para ser guardado no eToken
        /// </summary>
        /// <param name="session"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        private static List<IObjectAttribute> CreateAttributeList(ISession session,
            X509Certificate2 certificate)
        {
            var objectAttributeFactory = session.Factories.ObjectAttributeFactory;
            var certificateAttributes = new List<IObjectAttribute>
            {
                objectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                objectAttributeFactory.Create(CKA.CKA_TOKEN, true)
            };

            // The label is the subject's simple name, usually its CN.
            var label = certificate.GetNameInfo(X509NameType.SimpleName, false);
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_LABEL, label));
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData));
            // CKA_ID, CKA_ISSUER and CKA_SERIAL_NUMBER hold the values that FindCertificate searches by.
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_ID, certificate.Thumbprint));
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData));
            // The serial is the DER INTEGER of the certificate's own big-endian bytes.
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER,
                new DerInteger(certificate.SerialNumberBytes.ToArray()).GetDerEncoded()));
            // CKA_VALUE holds the whole DER-encoded certificate.
            certificateAttributes.Add(objectAttributeFactory.Create(CKA.CKA_VALUE, certificate.RawData));

            return certificateAttributes;
        }

        /// <summary>
        /// Returns true when the token holds at least one certificate object whose subject, ID,
        /// issuer and serial all equal this certificate's, and CKA_LABEL and CKA_VALUE are not
        /// compared.
        /// </summary>
        private static bool FindCertificate(ISession session, X509Certificate2 certificate)
        {
            var objectAttributeFactory = session.Factories.ObjectAttributeFactory;

            var searchTemplate = new List<IObjectAttribute>
            {
                objectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                objectAttributeFactory.Create(CKA.CKA_SUBJECT, certificate.SubjectName.RawData),
                objectAttributeFactory.Create(CKA.CKA_ID, certificate.Thumbprint),
                objectAttributeFactory.Create(CKA.CKA_ISSUER, certificate.IssuerName.RawData),
                objectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER,
                    new DerInteger(certificate.SerialNumberBytes.ToArray()).GetDerEncoded())
            };

            return session.FindAllObjects(searchTemplate).Count > 0;
        }
    }
}
