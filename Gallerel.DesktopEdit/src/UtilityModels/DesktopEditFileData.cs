/*
 * Holds one edited file's host, refresh token, identifiers, status and local details. It checks
 * that the fields needed to reach the server are present and serializes its status and error
 * message as a small JSON object. Forced closing and removal from a list are signalled through
 * events, which start with empty handlers so they can be raised safely before anyone subscribes.
 */
using System;

namespace Gallerel.DesktopEdit.UtilityModels
{
    class DesktopEditFileData
    {
        public event Action ForceCloseEvent = delegate { };
        public event Action<DesktopEditFileData> RemoveFileFromListEvent = delegate { };

        private DesktopEditFileData()
        { }

        /// <summary>
        /// A single shared instance built through the private constructor: it has Unknown status
        /// and every other property at its default.
        /// </summary>
        internal static DesktopEditFileData Unknown = new DesktopEditFileData { Status = DesktopEditFileStatus.Unknown };

        internal DesktopEditFileData(string host, string refreshToken, string fileId, string transactionId)
        {
            Host = host;
            RefreshToken = refreshToken;
            FileId = fileId;
            TransactionId = transactionId;
            Status = DesktopEditFileStatus.Created;
        }

        public DateTime LastUploadedTime { get; set; }
        public DesktopEditFileStatus Status { get; set; }
        public string FileId { get; set; }
        public string TransactionId { get; set; }
        public string RefreshToken { get; set; }
        public string Host { get; set; }
        public Action UpdateStatus { get; set; }
        public int ParentId { get; set; }
        public object ParentForm { get; set; }
        public string ErrorMessage { get; set; }
        public string FileCreatedMD5 { get; set; }
        public string LocalPath { get; set; }
        public bool IsValid { get; set; }


        /// <summary>
        /// Each call clears ErrorMessage and sets IsValid back to true, then appends one line for
        /// each missing field, so both fields missing gives two lines and IsValid false. Status is
        /// set to Error on failure but is left unchanged when validation passes.
        /// </summary>
        public void Validate()
        {
            IsValid = true;
            ErrorMessage = string.Empty;
            if (string.IsNullOrEmpty(Host))
            {
                ErrorMessage += "Host is null or empty\n";
                IsValid = false;
                Status = DesktopEditFileStatus.Error;
            }
            if (string.IsNullOrEmpty(RefreshToken))
            {
                ErrorMessage += "RefreshToken is null or empty\n";
                IsValid = false;
                Status = DesktopEditFileStatus.Error;
            }
        }

        public override string ToString()
        {
            // Backslashes are escaped first so that the backslashes added by later escapes are not
            // doubled. A message "Host is null or empty\n" is written as "Host is null or
            // empty\\n" inside the JSON string.
            return string.Format("{{\"status\":\"{0}\",\"message\":\"{1}\"}}"
                    , Enum.GetName(Status.GetType(), Status)
                    , string.IsNullOrEmpty(ErrorMessage) ? string.Empty : ErrorMessage.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t")
                );
        }

        public void RemoveFileFromList()
        {
            RemoveFileFromListEvent(this);
        }

        internal void ForceClose()
        {
            ForceCloseEvent();
        }
    }
}
