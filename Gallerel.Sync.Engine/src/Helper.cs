/*
 * Static helpers for the sync engine. They cover shared Json.NET settings built once in the static
 * constructor, TripleDES string encryption, RSA signature checks against the embedded public key,
 * picking top-level folders from a revision map, and trimming a shared-by tag from folder paths.
 * No member keeps mutable state, and JsonSettings is ready before any member is first used.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Gallerel.Sync.Common;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Gallerel.Sync.Engine
{
    public static class Helper
    {
        public const string PublicKey = "<RSAKeyValue><Modulus>4eTXuEX8FgN3rOA+LQtGijNNnq7HSQOmeOEEe5/CLcKUZXJCb8Dly5RYwGy3/nFl5zhEvEr31tr69duG3XGIEBbtg427OXvMLTmqMXM9qtdvAaPM5YMysNU2mDmiLkoWD3wFlVBDW02cZikmdQhZCBo4XhL0icj6GKndkcuM39k=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        static Helper()
        {
            JsonSettings = new JsonSerializerSettings();
            // When writing, null properties are left out; when reading, JSON members with no
            // matching property are skipped instead of throwing.
            JsonSettings.NullValueHandling = NullValueHandling.Ignore;
            JsonSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
        }

        public static string EncryptString(string toEncrypt, bool useHasing)
        {
            var keyArray = new byte[] { };
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            // With hashing, the key is the 16-byte MD5 digest of a fixed string. Otherwise the
            // UTF-8 bytes of a fixed string are used directly, and TripleDES accepts them only at
            // a valid key length.
            if (useHasing)
            {
                var hashmd5 = new MD5CryptoServiceProvider();

                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes("HASH_KEY"));
                hashmd5.Clear();
            }
            else
            {
                keyArray = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
            }
            //mode - ECB, pad-7
            var tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tdes.CreateEncryptor();
            // PKCS7 pads to a multiple of 8 bytes, so a 5-byte input gives 8 bytes of ciphertext
            // and an 8-byte input gives 16, before Base64.
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static List<RevInfo> FindTopLevelFolders(Dictionary<string, RevInfo> serverRevs)
        {
            var topLevelFolders = new List<RevInfo>();
            foreach (var pair in serverRevs)
            {
                // Keeps each root or top shared revision in dictionary enumeration order; keys are
                // not looked at.
                if (pair.Value.IsTopShared || pair.Value.IsRoot)
                {
                    topLevelFolders.Add(pair.Value);
                }
            }
            return topLevelFolders;
        }

        public static bool VerifyDigitalSignature(byte[] data, byte[] hash)
        {
            // Returns true only when hash is a valid RSA SHA-1 signature of data under PublicKey;
            // any exception while loading the key or verifying yields false.
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);

                    using (var sha1 = new SHA1CryptoServiceProvider())
                    {
                        return rsa.VerifyData(data, sha1, hash);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        public static JsonSerializerSettings JsonSettings { get; private set; }

        public static string DeleteSharedBySuffix(string path, string sharedByLeft, string sharedByRight)
        {
            var indexOfSharedByLeft = path.IndexOf(sharedByLeft, StringComparison.Ordinal);
            if (indexOfSharedByLeft != -1)
            {
                // Cuts one character before the tag, dropping the separator before it: "Photos
                // (shared by x)" with left tag "(shared by" has index 7 and gives "Photos".
                return path.Substring(0, indexOfSharedByLeft - 1);
            }

            // Without the tag, the path comes back unchanged after a trace message.
            Trace.WriteLine(String.Format("Top Shared Folder '{0}' has no '{1}' tag!", path, sharedByLeft));
            return path;
        }
    }
}
