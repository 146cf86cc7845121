/*
 * A bindable model of one file being transferred. Setting FullPath normalizes it and derives Name
 * as its file-name part, and Progress runs against a MaxProgress of 100 by default. A PackageId is
 * generated from the clock at construction. FileHandle joins the client id, PackageId and Name
 * into a slash-separated handle, so its result depends on FullPath having been set and on the
 * current PackageId.
 */
namespace Syncit.Model
{
    using System;
    using System.IO;

    using Syncit.MVVMCore;
    using Gallerel.Sync.Common.Interfaces;

    public class Attachment : BindableBase, IAttachment
    {
        private string _fullPath;
        private string _name;
        private string _packageId;
        private int _progress;
        private int _maxProgress;

        public int FolderId { get; set; }

        public string FullPath
        {
            get
            {
                return _fullPath;
            }
            set
            {
                // Null, empty or whitespace becomes empty, so after any assignment FullPath is
                // never null and Name becomes empty too. Name's change is raised before
                // FullPath's.
                var tmp = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
                if (_fullPath != tmp)
                {
                    _fullPath = tmp;
                    Name = _fullPath;
                    RaisePropertyChanged("FullPath");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            protected set
            {
                var tmp = Path.GetFileName(value);
                if (_name != tmp)
                {
                    _name = tmp;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    RaisePropertyChanged("Progress");
                }
            }
        }

        public int MaxProgress
        {
            get
            {
                return _maxProgress;
            }
            set
            {
                if (_maxProgress != value)
                {
                    _maxProgress = value;
                    RaisePropertyChanged("MaxProgress");
                }
            }
        }

        public string PackageId
        {
            get
            {
                return _packageId;
            }
            protected set
            {
                if (_packageId != value)
                {
                    _packageId = value;
                    RaisePropertyChanged("PackageId");
                }
            }
        }

        public Attachment()
        {
            Progress = 0;
            MaxProgress = 100;
            RefreshPackageId();
        }

        [Obsolete("This method is present until Pause/Resume is implemented and checks against the server for the file already existing")]
        public void RefreshPackageId()
        {
            // Ticks currently has 18 digits, so keeping the first 13 drops the last 5 and gives a
            // 10 ms resolution. Attachments created within the same 10 ms window therefore get
            // equal ids.
            this.PackageId = "w" + System.DateTime.Now.Ticks.ToString().Substring(0, 13);
        }

        public string FileHandle(string clientId)
        {
            // For example, client "abc", PackageId "w1234567890123" and Name "a.txt" give
            // "abc/files/w1234567890123/a.txt".
            return string.Format("{0}/files/{1}/{2}", clientId, PackageId, Name);
        }
    }
}
