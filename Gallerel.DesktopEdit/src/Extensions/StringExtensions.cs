/*
 * Maps MIME types and file extensions to a supported Office document type and the program name
 * registered for its Office application, and builds process start info for that application.
 * IsMimeTypeSupported finds the extension registered for a MIME type and passes it to
 * IsSupportedExtension, and GetOfficeStartInfo launches according to the enum value those lookups
 * return. Both lookups read HKEY_CLASSES_ROOT. They demote a type to unknown when the
 * application's key is absent, so callers can fall back to other handling. DeriveKeyAndIv
 * separately turns a passphrase and salt into a 32-byte key and a 16-byte IV by chaining MD5
 * digests.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace Gallerel.DesktopEdit.Extensions
{
    internal static class StringExtensions
    {
        #region Internal Members

        /// <summary>
        /// A null or empty MIME type, a missing registry key or a missing Extension value all give
        /// unknown with a null name.
        /// </summary>
        internal static SupportedExtension IsMimeTypeSupported(this string mimeType, out string defaultApplicationName)
        {
            defaultApplicationName = null;
            var extensionType = SupportedExtension.unknown;
            if (!string.IsNullOrEmpty(mimeType))
            {
                // Reads the Extension value under HKCR\MIME\Database\Content Type\<mimeType>.
                using (var subKey = Registry.ClassesRoot.OpenSubKey($"MIME\\Database\\Content Type\\{mimeType}"))
                {
                    extensionType = subKey == null
                        ? SupportedExtension.unknown
                        : ((string) subKey.GetValue("Extension") ?? string.Empty).IsSupportedExtension(out defaultApplicationName);
                }
            }

            return extensionType;
        }

        /// <summary>
        /// A null extension throws at TrimStart. Parsing is case-sensitive, so "DOCX" gives
        /// unknown. A numeric string also parses, so "1" gives xls.
        /// </summary>
        internal static SupportedExtension IsSupportedExtension(this string extension, out string defaultApplicationName)
        {
            defaultApplicationName = null;

            // All leading dots are removed, so ".docx" and "..docx" both become "docx".
            extension = extension.TrimStart('.');

            //Vaildate if the extension is valid or not
            //If the extension is empty, whitespace or not find in the available collection tag is it as unknown
            var extensionType = string.IsNullOrWhiteSpace(extension)
                ? SupportedExtension.unknown
                : (Enum.TryParse<SupportedExtension>(extension, out var extensionTypeResult)
                    ? extensionTypeResult
                    : SupportedExtension.unknown);

            // Types with no case here, including unknown, leave the name null and skip the
            // registry check.
            switch (extensionType)
            {
                case SupportedExtension.doc:
                case SupportedExtension.docx:
                case SupportedExtension.txt:
                case SupportedExtension.rtf:
                    defaultApplicationName = "Word.Application";
                    break;
                case SupportedExtension.ppt:
                case SupportedExtension.pptx:
                    defaultApplicationName = "PowerPoint.Application";
                    break;
                case SupportedExtension.xls:
                case SupportedExtension.xlsx:
                case SupportedExtension.csv:
                    defaultApplicationName = "Excel.Application";
                    break;
            }

            if (!string.IsNullOrEmpty(defaultApplicationName))
            {
                // The program name is used as a key directly under HKEY_CLASSES_ROOT.
                using (var registry = Registry.ClassesRoot.OpenSubKey(defaultApplicationName))
                {
                    if (registry != null)
                    {
                        // Replaces the program name with the key's default value, which is null
                        // when that value is not set; the type stays supported.
                        defaultApplicationName = (string) registry.GetValue(String.Empty);
                    }
                    else
                    {
                        //Force to unknown so that in that case we will be opening via shell execution
                        defaultApplicationName = null;
                        // With the application key absent, the caller gets unknown and a null name
                        // even for a listed extension.
                        extensionType = SupportedExtension.unknown;
                    }
                }
            }

            return extensionType;
        }

        /// <summary>
        /// Returns start info that passes the quoted path as the only argument. Every listed type
        /// sets monitorNewProcess to false, and any other value, including unknown, throws
        /// NotImplementedException.
        /// </summary>
        internal static System.Diagnostics.ProcessStartInfo GetOfficeStartInfo(this string filePath,
            SupportedExtension extensionType, out bool monitorNewProcess)
        {
            System.Diagnostics.ProcessStartInfo startInfo = null;
            monitorNewProcess = true;
            //Surround the path with quotes to avoid any spaces
            var argumentString = $"\"{filePath}\"";
            switch (extensionType)
            {
                case SupportedExtension.doc:
                case SupportedExtension.docx:
                case SupportedExtension.txt:
                case SupportedExtension.rtf:
                    monitorNewProcess = false;
                    // Executables are given by bare file name, so they must be found by the normal
                    // process start lookup.
                    startInfo = new System.Diagnostics.ProcessStartInfo("WINWORD.EXE", argumentString);
                    break;

                case SupportedExtension.ppt:
                    startInfo = new System.Diagnostics.ProcessStartInfo("POWERPNT.EXE", argumentString);
                    monitorNewProcess = false;
                    break;
                case SupportedExtension.pptx:
                    startInfo = new System.Diagnostics.ProcessStartInfo("POWERPNT.EXE", argumentString);
                    monitorNewProcess = false;
                    break;

                case SupportedExtension.xls:
                    startInfo = new System.Diagnostics.ProcessStartInfo("EXCEL.EXE", argumentString);
                    monitorNewProcess = false;
                    break;
                case SupportedExtension.xlsx:
                    startInfo = new System.Diagnostics.ProcessStartInfo("EXCEL.EXE", argumentString);
                    monitorNewProcess = false;
                    break;
                case SupportedExtension.csv:
                    startInfo = new System.Diagnostics.ProcessStartInfo("EXCEL.EXE", argumentString);
                    monitorNewProcess = false;
                    break;
            }

            if (startInfo != null)
            {
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            }
            else
            {
                throw new NotImplementedException("Extension is not handled");
            }

            return startInfo;
        }
        
        /// <summary>
        ///     This will derive the keys
        /// </summary>
        /// <param name="passphrase"> Passphrase that has been used for encryption </param>
        /// <param name="salt"> Salt returned from encryption (or extracted from encrypted content) </param>
        /// <param name="key"> Value to be returned as KEY </param>
        /// <param name="iv"> Vlaue to be returned as IV </param>
        internal static void DeriveKeyAndIv(this string passphrase, byte[] salt, out byte[] key, out byte[] iv)
        {
            // Array to hold the key and iv values
            var keyAndIvByteStream = new System.Collections.Generic.List<byte>(48);

            // The passphrase is hashed as UTF-8 bytes, and a null passphrase throws here.
            var passphraseByte = Encoding.UTF8.GetBytes(passphrase);

            // Starting with an empty hash makes the first round digest only the passphrase
            // followed by the salt.
            var hash = new byte[0];

            var md5 = System.Security.Cryptography.MD5.Create();

            //Hash repeatedly until there are 48 bytes for the key and IV
            var isTillValue = false;

            // Each round computes MD5(previous digest + passphrase + salt) and appends its 16
            // bytes, so exactly three rounds produce 48 bytes.
            while (!isTillValue)
            {
                // A null salt throws here; a salt of any length is accepted.
                var preHashLength = (hash.Length + passphraseByte.Length + salt.Length);

                var preHashLengthContent = new byte[preHashLength];

                Buffer.BlockCopy(hash, 0, preHashLengthContent, 0, hash.Length);
                Buffer.BlockCopy(passphraseByte, 0, preHashLengthContent, hash.Length, passphraseByte.Length);
                Buffer.BlockCopy(salt, 0, preHashLengthContent, hash.Length + passphraseByte.Length, salt.Length);

                hash = md5.ComputeHash(preHashLengthContent);

                keyAndIvByteStream.AddRange(hash);
                if (keyAndIvByteStream.Count >= 48)
                {
                    isTillValue = true;
                }
            }

            //For key
            key = new byte[32];
            //starting from 0 till KEY SIZE
            keyAndIvByteStream.CopyTo(0, key, 0, 32);

            //For IV
            iv = new byte[16];
            // Bytes 0 to 31 of the chain become the key and bytes 32 to 47 the IV.
            keyAndIvByteStream.CopyTo(32, iv, 0, 16);

            //Cleanup
            md5.Clear();
            md5 = null;
        }

        #endregion

        #region Internal Type

        /// <summary>
        /// Member names are the lowercase extension text parsed by IsSupportedExtension. unknown is
        /// 0 and the rest take 1 to 9 in declared order, which is also what a numeric string parses
        /// to.
        /// </summary>
        internal enum SupportedExtension
        {
            unknown = 0,

            xls,
            doc,
            ppt,

            xlsx,
            pptx,
            docx,

            csv,
            txt,
            rtf
        }

        #endregion
    }
}
