/*
 * Holds an upload attachment's path, the file name derived from it, progress counters and a
 * package id generated at construction, and formats a file handle from them. Setting FullPath is
 * what fills Name.
 */
using System;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Sync.V3Api.Model
{
    class BasicAttachment : IAttachment
    {
        private string _fullPath;
        private string _name;

        /// <summary>
        /// the folder in which the attachment is contained
        /// </summary>
        public int FolderId { get; set; }
        /// <summary>
        /// Null is stored as an empty string, and Name is recomputed only when the value changes;
        /// e.g. "C:\docs\a b.txt" gives Name "a b.txt".
        /// </summary>
        public string FullPath
        {
            get { return _fullPath; }
            set
            {
                string fullPath = value ?? string.Empty;
                if (_fullPath != fullPath)
                {
                    _fullPath = fullPath;
                    Name = _fullPath;
                }
            }
        }

        /// <summary>
        /// file name if FullPath is set
        /// </summary>
        public string Name
        {
            get { return _name; } 
            protected set
            {
                // GetFileName keeps the part after the last directory separator; an empty path
                // gives an empty name.
                _name = System.IO.Path.GetFileName(value);
            }
        }

        public int Progress { get; set; }
        public int MaxProgress { get; set; }

        /// <summary>
        /// 
        /// Summary:
        ///     The package id related to the attachment.
        ///     
        /// </summary>
        public string PackageId { get; protected set; }

        public BasicAttachment()
        {
            Progress = 0;
            MaxProgress = 100;
            // Takes the first 13 digits of the local time's tick count and prefixes "w"; dropping
            // the last digits means ids created within the same 100,000 ticks match.
            PackageId = "w" + DateTime.Now.Ticks.ToString().Substring(0, 13);
        }

        /// <summary>
        /// Formats "clientId/files/PackageId/escaped name", e.g. "c1/files/w…/a%20b.txt" for Name
        /// "a b.txt". FullPath must be set first: Name starts null and escaping null throws.
        /// </summary>
        public string FileHandle(string clientId)
        {
            return string.Format("{0}/files/{1}/{2}", clientId, PackageId, Uri.EscapeUriString(Name) );
        }
    }

}
