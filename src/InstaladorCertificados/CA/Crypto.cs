using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace InstaladorCertificados.CA
{
    internal abstract class Crypto
    {
        public const string CN_PARAM = "CN";
        public const string OU_PARAM = "OU";
        public const string O_PARAM = "O";
        public const string L_PARAM = "L";
        public const string S_PARAM = "S";
        public const string C_PARAM = "C";
        public const string PKCS10_SIG_ALG = "PKCS10_SIG_ALG";
        public const string KEYALIAS = "KEYALIAS";
        public const string KEYPASSWORD = "KEYPASSWORD";

        /// <summary>
        /// Método que cria um PKCS10 dados o DN de subject e a chave publica.
        /// </summary>
        /// <param name="dname">DN de subject</param>
        /// <param name="key">Chave pública RSA do</param>
        /// <returns>Array de bytes representando o documento PKCS10 de forma binária.</returns>
        public static byte[] GeneratePkcs10(X500DistinguishedName dname, RSA key)
        {
            // The request is signed with the given key using SHA-512 and PKCS#1 v1.5 padding, so
            // the key must be able to sign, not only hold a public part.
            var request = new CertificateRequest(dname, key, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            return request.CreateSigningRequest();
        }

        /// <summary>
        /// Obtém um CryptoServiceProvider dependendo do tipo passado.
        /// </summary>
        /// <param name="tipo">Tipo do CSP</param>
        /// <returns></returns>
        public static RSACryptoServiceProvider GetCryptoServiceProvider(DestinoCertificado tipo)
        {
            // A fresh GUID container name keeps each generated key from overwriting one already
            // stored in the same provider.
            var csp = new CspParameters
            {
                KeyContainerName = Guid.NewGuid().ToString()
            };

            // Machine keys go to the computer store; any other destination uses the token's CSP.
            if (tipo == DestinoCertificado.Windows)
                csp.Flags = CspProviderFlags.UseMachineKeyStore;
            else
            {
                //eTokenBaseCryptographicProv
                csp.ProviderType = 1;
                // para eToken Base é esse o CSP
                csp.ProviderName = "eToken Base Cryptographic Provider";
                // UseDefaultKeyContainer makes the token provider pick its own container, so the
                // GUID name set above has no effect on this branch.
                csp.Flags = CspProviderFlags.UseDefaultKeyContainer;
            }

            try
            {
                // 2048-bit key, persisted so it stays in the CSP after this object is disposed and
                // can later be paired with the issued certificate.
                return new RSACryptoServiceProvider(2048, csp)
                    {PersistKeyInCsp = true};
            }
            catch (Exception e)
            {
                System.Console.Write(e.StackTrace);
                // Every provider failure, including a token that is not plugged in, reaches
                // callers as AutoridadCertificadoraException carrying only the message.
                throw new AutoridadCertificadoraException(e.Message);
            }
        }

        /// <summary>
        /// Only CN, OU, O, L, S and C keys are used; any other key is dropped. Entries keep input
        /// order and duplicates repeat, e.g. [CN=Ana, O=X] gives CN="Ana",O="X".
        /// </summary>
        public static X500DistinguishedName CreateDistinguishedName(List<KeyValuePair<string, string>> parametros)
        {
            var dnames = new List<string>();
            foreach (var p in parametros)
            {
                // Each value is quoted, with inner quotes doubled, so a comma or equals sign inside
                // it stays part of the value.
                var valor = "\"" + p.Value.Replace("\"", "\"\"") + "\"";
                if (p.Key.Equals(CN_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("CN=" + valor);
                    continue;
                }

                if (p.Key.Equals(O_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("O=" + valor);
                    continue;
                }

                if (p.Key.Equals(L_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("L=" + valor);
                    continue;
                }

                if (p.Key.Equals(C_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("C=" + valor);
                    continue;
                }

                if (p.Key.Equals(OU_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("OU=" + valor);
                    continue;
                }

                if (p.Key.Equals(S_PARAM, StringComparison.Ordinal))
                {
                    dnames.Add("S=" + valor);
                    continue;
                }
            }

            // An empty list gives an empty name.
            return new X500DistinguishedName(String.Join(",", dnames));
        }
    }
}
