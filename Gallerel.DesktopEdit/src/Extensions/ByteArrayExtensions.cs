using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace Gallerel.DesktopEdit.Extensions
{
    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// Matches on the entry Name, which leaves out the folder path, with a case-sensitive
        /// compare. If several folders hold that name, the first entry wins. Returns null when
        /// nothing matches.
        /// </summary>
        public static byte[] ExtractZipContent(this byte[] data, string fileName)
        {
            //Load the data into stream
            using (var stream = new MemoryStream(data))
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    if (archive.Entries != null && archive.Entries.Count > 0)
                    {
                        //Look for the file with the given File Name
                        var entry = archive.Entries.FirstOrDefault(e => e.Name.Equals(fileName));
                        if (entry != null)
                        {
                            using (var entryStream = entry.Open())
                            {
                                using (var destination = new MemoryStream())
                                {
                                    //Copy the stream/content to a different stream
                                    entryStream.CopyTo(destination);

                                    return destination.ToArray();
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///     This is the main function that will decrypt the content passed having
        ///     the passphrase
        /// </summary>
        /// <param name="encrypted"> The source to decode </param>
        /// <param name="passphrase"> The passphrase using which the content will be encoded </param>
        public static byte[] OpenSslDecrypt(this byte[] encrypted, string passphrase)
        {
            var encryptedBytes = encrypted;
            var saltBytes = new byte[8];

            // The first 8 bytes are skipped without a check, the next 8 are the salt, and the rest
            // is ciphertext. A 48-byte input gives 32 bytes of ciphertext. Under 16 bytes the
            // length goes negative and the array creation throws.
            var cipherTextBytes = new byte[encryptedBytes.Length - saltBytes.Length - 8];

            System.Buffer.BlockCopy(encryptedBytes, 8, saltBytes, 0, saltBytes.Length);
            System.Buffer.BlockCopy(encryptedBytes, saltBytes.Length + 8, cipherTextBytes, 0, cipherTextBytes.Length);

            //For Key and IV
            passphrase.DeriveKeyAndIv(saltBytes, out var key, out var iv);
            // An input of exactly 16 bytes leaves empty ciphertext, which DecryptAes256Cbc
            // rejects.
            return DecryptAes256Cbc(cipherTextBytes, key, iv);
        }

        /// <summary>
        ///     Actual implementation of the decryption.
        /// </summary>
        /// <param name="cipherText">Encrypted value that needs to be decrypted</param>
        /// <param name="key">Key generated through passphrase</param>
        /// <param name="iv">IV generated through passphrase</param>
        /// <returns>byte[]</returns>
        private static byte[] DecryptAes256Cbc(this byte[] cipherText, byte[] key, byte[] iv)
        {
            // An empty array is rejected like a null one, with ArgumentNullException.
            if (cipherText == null || cipherText.Length <= 0)
            {
                throw new System.ArgumentNullException("cipherText");
            }

            if (key == null || key.Length <= 0)
            {
                throw new System.ArgumentNullException("key");
            }

            if (iv == null || iv.Length <= 0)
            {
                throw new System.ArgumentNullException("iv");
            }

            RijndaelManaged rijndaelManaged = null;
            try
            {
                // KeySize must come before Key, because setting KeySize afterwards discards the
                // assigned key. The key must be 32 bytes and the IV 16. A wrong passphrase usually
                // fails the default PKCS7 padding check with a CryptographicException.
                rijndaelManaged = new RijndaelManaged
                {
                    Mode = CipherMode.CBC,
                    KeySize = 256,
                    BlockSize = 128,
                    Key = key,
                    IV = iv
                };

                var decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                using (var tempDecrypt = new MemoryStream(cipherText))
                {
                    using (var cryptoStream = new CryptoStream(tempDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var plainTextStream = new MemoryStream())
                        {
                            var buffer = new byte[1024];
                            // Read can return fewer bytes than asked for, so the loop runs until
                            // it returns zero.
                            var size = cryptoStream.Read(buffer, 0, buffer.Length);

                            while (size > 0)
                            {
                                plainTextStream.Write(buffer, 0, size);
                                size = cryptoStream.Read(buffer, 0, buffer.Length);
                            }

                            cryptoStream.Flush();

                            return plainTextStream.ToArray();
                        }
                    }
                }
            }
            finally
            {
                //Clean the algorith to have no affect on next input
                if (rijndaelManaged != null)
                {
                    // Runs even when decryption throws, so the key material is always cleared.
                    rijndaelManaged.Clear();
                }
            }
        }
    }
}
