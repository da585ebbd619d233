using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace InstaladorCertificados.CA
{
    /// <summary>
    /// Cliente del servicio de instalación de la autoridad certificadora (AC).
    /// </summary>
    internal static class AutoridadCertificadora
    {
        /// <summary>
        /// Obtiene el tipo de certificado que la AC tiene para la solicitud.
        /// </summary>
        public static TipoCertificado GetTipoCertificado(Uri endpoint, string numSolicitud, string pin)
        {
            var tipo = Post(endpoint, new Dictionary<string, string>
            {
                { "accion", "tipo" },
                { "numSolicitud", numSolicitud },
                { "pin", pin }
            });
            return (TipoCertificado)Enum.Parse(typeof(TipoCertificado), Encoding.UTF8.GetString(tipo).Trim());
        }

        /// <summary>
        /// Envía el PKCS#10 a la AC y retorna el PKCS#7 (DER) con el certificado firmado y su cadena.
        /// </summary>
        public static byte[] SendRequest(Uri endpoint, string numSolicitud, string pin, byte[] pkcs10)
        {
            return Post(endpoint, new Dictionary<string, string>
            {
                { "accion", "firmar" },
                { "numSolicitud", numSolicitud },
                { "pin", pin },
                { "pkcs10", Convert.ToBase64String(pkcs10) }
            });
        }

        /// <summary>
        /// Instala en el almacén personal (My) del usuario el certificado del PKCS#7 cuya clave pública es la de
        /// <paramref name="key"/>, con esa clave privada, y los demás certificados de la cadena en CertificateAuthority.
        /// </summary>
        public static void ImportCertificate(byte[] pkcs7, RSACryptoServiceProvider key)
        {
            var signedCms = new SignedCms();
            signedCms.Decode(pkcs7);
            var certificados = signedCms.Certificates;
            var publicKey = key.ExportSubjectPublicKeyInfo();
            // SignedCms sorts the certificates, so the holder's one is found by its public key.
            var certificado = certificados.Cast<X509Certificate2>()
                .FirstOrDefault(c => c.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(publicKey));
            if (certificado == null)
            {
                throw new AutoridadCertificadoraException("El certificado recibido no corresponde a la clave generada.");
            }

            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                my.Open(OpenFlags.ReadWrite);
                my.Add(certificado.CopyWithPrivateKey(key));
            }

            using (var ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser))
            {
                ca.Open(OpenFlags.ReadWrite);
                foreach (var cadena in certificados)
                {
                    if (cadena != certificado) ca.Add(cadena);
                }
            }
        }

        private static byte[] Post(Uri endpoint, Dictionary<string, string> campos)
        {
            // The page calls these methods without await, so the request is sent synchronously.
            using var client = new HttpClient();
            using var response = client.Send(new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new FormUrlEncodedContent(campos)
            });
            using var cuerpo = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(cuerpo);
            if (!response.IsSuccessStatusCode)
            {
                throw new AutoridadCertificadoraException(Encoding.UTF8.GetString(cuerpo.ToArray()));
            }

            return cuerpo.ToArray();
        }
    }
}
