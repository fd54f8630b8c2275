using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Peldera.Infra
{
    /// <summary>
    /// Contains methods for encryption and decryption data with certificates
    /// </summary>
    public static class CertificateUtils
    {
        /// <summary>
        /// Gets a certificate from current store by thumbprint.
        /// </summary>
        /// <param name="certificateThumbprint">The thumbprint used to search in certificates.</param>
        /// <returns>A certificate that the store contains</returns>
        public static Maybe<X509Certificate2> GetCertificate(string certificateThumbprint)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            // validOnly is false, so expired or untrusted certificates are still returned.
            var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, validOnly: false);
            X509Certificate2 cert = null;
            // A certificate is used only when exactly one matches; none or more than one gives
            // None.
            if (certCollection.Count == 1)
            {
                cert = certCollection[0];
            }

            // Close is skipped if Find throws.
            store.Close();

            return cert.ToMaybe();
        }

        /// <summary>
        /// Encrypts a string data using a certificate.
        /// </summary>
        /// <param name="certificateThumbprint">The thumbprint used to search in certificates.</param>
        /// <param name="input">The input to encrypt.</param>
        /// <returns>Encrypted data as Base64</returns>
        public static Maybe<string> EncryptData(string certificateThumbprint, string input)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
            Ensure.NotNullOrWhitespace(nameof(input), input);

            var certificate = GetCertificate(certificateThumbprint);
            if (!certificate.HasValue)
            {
                return Maybe<string>.None;
            }

            // Throws rather than returns None when the certificate has no RSA key.
            using (var rsa = certificate.Value.GetRSAPublicKey())
            {
                var inputAsBytes = Encoding.UTF8.GetBytes(input);
                // OAEP with SHA-1 must match DecryptData; the key size limits the input, so long
                // input throws instead of returning None.
                var encryptedString = Convert.ToBase64String(rsa.Encrypt(inputAsBytes, RSAEncryptionPadding.OaepSHA1));

                return Maybe<string>.Set(encryptedString);
            }
        }

        /// <summary>
        /// Decrypts a Base64 string using a certificate.
        /// </summary>
        /// <param name="certificateThumbprint">The thumbprint used to search in certificates.</param>
        /// <param name="input">The Base64 data to decrypt.</param>
        /// <returns>Decrypted data as string</returns>
        public static Maybe<string> DecryptData(string certificateThumbprint, string input)
        {
            Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
            Ensure.NotNullOrWhitespace(nameof(input), input);

            var certificate = GetCertificate(certificateThumbprint);
            if (!certificate.HasValue)
            {
                return Maybe<string>.None;
            }

            // Needs the machine certificate's private key and access to it; if either is missing,
            // this throws instead of returning None.
            using (var rsa = certificate.Value.GetRSAPrivateKey())
            {
                // Input that is not valid Base64 throws FormatException.
                var inputAsBytes = Convert.FromBase64String(input);
                var decryptedBytes = rsa.Decrypt(inputAsBytes, RSAEncryptionPadding.OaepSHA1);

                return Maybe<string>.Set(Encoding.UTF8.GetString(decryptedBytes));
            }
        }
    }
}
