/*
 * Holds crypto helpers: lowercase-hex MD5 of a file or byte array, certificate-chain checks
 * against the current user's stores, and DPAPI string protection. VerifyCertificateChain first
 * rejects chains with fatal status flags. It then calls GetValidCertificate on the Root store, and
 * on the TrustedPublisher store only when Root gives no match. The prefixed protect and unprotect
 * pair wraps ProtectString and UnprotectString, marking cipher text with EncryptPrefix so that
 * plain and protected values can be stored side by side.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Gallerel.Utilities
{
    public static class Cryptography
    {
        private const string EncryptPrefix = "___";
        /// <summary>
        /// Hashes the whole file. FileShare.ReadWrite lets it open a file that another process
        /// still has open for writing. The result is 32 lowercase hex characters, two per hash
        /// byte.
        /// </summary>
        public static string GetMd5(string fileName)
        {
            var md5 = new MD5CryptoServiceProvider();
            byte[] rawMD5Hash;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                rawMD5Hash = md5.ComputeHash(stream);
            }

            var md5Hash = new StringBuilder();

            foreach (var t in rawMD5Hash)
                md5Hash.Append(t.ToString("x2"));

            return md5Hash.ToString();
        }

        /// <summary>
        /// Gives the same hex form as the file overload, computed over the given array.
        /// </summary>
        public static string GetMd5(byte[] bytes)
        {
            var md5 = new MD5CryptoServiceProvider();
            var md5Hash = new StringBuilder();
            var rawMD5Hash = md5.ComputeHash(bytes);

            foreach (var t in rawMD5Hash)
                md5Hash.Append(t.ToString("x2"));

            return md5Hash.ToString();
        }

        public static bool VerifyCertificateChain(X509Chain chain)
        {
            // Any chain-level bad signature, expired or revoked certificate, or untrusted root fails
            // the check before the stores are searched.
            foreach (var status in chain.ChainStatus)
            {
                if ((status.Status & (X509ChainStatusFlags.NotSignatureValid | X509ChainStatusFlags.NotTimeValid |
                                      X509ChainStatusFlags.Revoked | X509ChainStatusFlags.UntrustedRoot)) != 0)
                {
                    Trace.WriteLine($"Certificate Chain is not valid: {status.Status}");
                    return false;
                }
            }

            // Root is searched first, and TrustedPublisher only when no chain element is found in
            // Root.
            var issuerCert = GetValidCertificate(chain, StoreName.Root) ??
                             GetValidCertificate(chain, StoreName.TrustedPublisher);

            // the following check requires a certificate of the chain to be present in the store.
            if (issuerCert == null)
            {
                Trace.WriteLine("Certificate Chain not found.");
                return false;
            }

            Trace.WriteLine("Valid Certificate Chain found.");
            return true;
        }

        /// <summary>
        /// Walks the chain elements in order and returns the store's copy of the first one found by
        /// thumbprint, or null. The walk stops at the first element whose status reports a bad
        /// signature, so elements past it are never looked up.
        /// </summary>
        public static X509Certificate2 GetValidCertificate(X509Chain chain, StoreName storeName)
        {
            X509Store store = null;
            X509Certificate2 issuerCert = null;
            try
            {
                // Only the current user's store is searched. OpenExistingOnly makes a missing
                // store throw, and the catch turns that into a null result.
                store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                var certs = store.Certificates;

                foreach (var chainElement in chain.ChainElements)
                {
                    var elementSignatureValid = true;
                    // Mono leaves ChainElementStatus null for an element without errors.
                    foreach (var status in chainElement.ChainElementStatus ?? new X509ChainStatus[0])
                    {
                        if ((status.Status & X509ChainStatusFlags.NotSignatureValid) != 0)
                        {
                            elementSignatureValid = false;
                            break;
                        }
                    }
                    if (!elementSignatureValid)
                        break;

                    // Passing true for validOnly limits matches to certificates that pass
                    // validation.
                    var ourCert = certs.Find(X509FindType.FindByThumbprint,
                        chainElement.Certificate.Thumbprint,
                        true);
                    // The search uses the thumbprint of the chain element itself, so a match means this exact
                    // certificate is present in the store. The signatures linking the chain elements were checked
                    // by X509Chain.Build and are reported in the element status above.
                    if (ourCert.Count > 0)
                    {
                        issuerCert = ourCert[0];
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Certificate Store Exception: " + e.Message);
            }
            finally
            {
                // The store is closed on every path, including after an exception.
                store?.Close();
            }
            return issuerCert;
        }


        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope, so only the same user account can unprotect
        /// the result. The cipher bytes are returned as Base64.
        /// </summary>
        public static string ProtectString(string toEncrypt)
        {
            var bytestoEncrypt = Encoding.UTF8.GetBytes(toEncrypt);
            var cipherBytes = ProtectedData.Protect(bytestoEncrypt, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipherBytes);
        }
        /// <summary>
        /// Reverses ProtectString. Invalid Base64 or data protected by another user throws.
        /// </summary>
        public static string UnprotectString(string cypherString)
        {
            var cypherBytes = Convert.FromBase64String(cypherString);
            var clearBytes = ProtectedData.Unprotect(cypherBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clearBytes);
        }
        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the cipher text gets EncryptPrefix
        /// so that UnprotectStringWithPrefix can tell it apart from plain text.
        /// </summary>
        public static string ProtectStringWithPrefix(string toEncrypt,Action<Exception> onException)
        {
            try
            {
                if (!String.IsNullOrEmpty(toEncrypt))
                {
                    return EncryptPrefix + ProtectString(toEncrypt);
                }
            }
            catch (Exception ex)
            {
                onException.Invoke(ex);
                // The retry has no handler, so a second failure propagates to the caller.
                return EncryptPrefix + ProtectString(toEncrypt);
            }
            return toEncrypt;
        }
        /// <summary>
        /// Text without EncryptPrefix is treated as plain and returned unchanged. If decryption
        /// throws, or the input is null, onException is called and the input is returned as given,
        /// prefix included.
        /// </summary>
        public static string UnprotectStringWithPrefix(string cypherString,Action<Exception> onException)
        {
            try
            {
                string cypherText = cypherString;
                if (cypherText.StartsWith(EncryptPrefix))
                {
                    cypherText = cypherText.Remove(0, EncryptPrefix.Length);
                    return UnprotectString(cypherText);
                }

            }
            catch (Exception ex)
            {
                onException.Invoke(ex);

            }
            return cypherString;
        }
            
    }
}
