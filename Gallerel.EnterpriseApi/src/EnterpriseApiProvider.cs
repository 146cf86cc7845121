using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.EnterpriseApi.Models;
using Gallerel.EnterpriseApi.Utilities;
using Gallerel.EnterpriseApi.Utilities.UtilityModels;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using User = Gallerel.EnterpriseApi.Models.User;

namespace Gallerel.EnterpriseApi
{
    /// <summary>
    /// Each public operation wraps its request in Entity.InitializeAsync with the logger, and the
    /// call returns the Entity, which holds either Data or Errors.
    /// </summary>
    public class EnterpriseApiProvider
    {
        readonly string _host;
        readonly ILogger _logger;
        // Each provider has its own request factory, so its requests keep its own proxy, token
        // and logger when another provider is built.
        readonly RequestFactory _requestFactory = new RequestFactory();

        public EnterpriseApiProvider(string host, InternetProxy proxy, string accessToken, ILogger logger)
        {
            _requestFactory.Initialize(proxy, accessToken, logger);
            _host = host;
            _logger = logger;
        }

        #region Started And Updated

        /// <summary>
        /// Gets specific folder.
        /// </summary>
        /// <param name="folderId">The id of a folder</param>
        /// <returns>The specific folder specified by id.</returns>
        public async Task<Entity<Folder>> GetFolderAsync(int folderId)
        {
            var folderEntity = new Entity<Folder>();

            await folderEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                RequestData requestData;

                requestUri = ApiUriBuilder.MakeGetFolderUri(_host, folderId);
                requestData = new RequestData(requestUri, RequestType.Get, "6");
                var request = await _requestFactory.CreateRequest(requestData);

                folderEntity.Data = await request.GetResponseAsync<Folder>();
            }, _logger);

            return folderEntity;
        }

        /// <summary>
        /// Add folder in specific parent folder.
        /// </summary>
        /// <param name="parentFolderId">
        /// The id of parent folder. Use 0 if the folder 
        /// to be added is a Root Folder.
        /// </param>
        /// <param name="folderName">The name of the folder to be added</param>
        /// <param name="isRootFolder">True if the folder an be added as Root Folder.</param>
        /// <returns>Folder entity containing the added folder or the errors.</returns>
        public async Task<Entity<Folder>> AddFolderAsync(int parentFolderId, string folderName, bool isRootFolder)
        {
            var folderEntity = new Entity<Folder>();

            await folderEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                PostRequestData requestData;
                AddNestedFolderMetadata metadata;

                requestUri = ApiUriBuilder.MakeAddFolderUri(_host, parentFolderId);

                // Root folders are sent with the subtype metadata that also marks them as
                // syncable; nested folders send only the name.
                if (isRootFolder)
                {
                    metadata = new AddRootFolderMetadata { Name = folderName, IsSyncable = true };
                }
                else
                {
                    metadata = new AddNestedFolderMetadata { Name = folderName };
                }

                // Folder creation and the other metadata calls pass CancellationToken.None, so
                // they cannot be cancelled from outside.
                requestData = new PostRequestData(
                    requestUri, RequestType.PostJson, "6", metadata, CancellationToken.None);

                var request = await _requestFactory.CreateRequest(requestData);
                entity.Data = await request.GetResponseAsync<Folder>();
            }, _logger);

            return folderEntity;
        }

        /// <summary>
        /// Rename folder.
        /// </summary>
        /// <param name="folderId">The if of the folder to be renamed.</param>
        /// <param name="newFolderName">The new folder's name.</param>
        /// <returns>The folder entity that is renamed.</returns>
        public async Task<Entity<Folder>> RenameFolderAsync(int folderId, string newFolderName)
        {
            var folderEntity = new Entity<Folder>();

            await folderEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                PostRequestData requestData;
                UpdateFolderMetadata metadata;

                requestUri = ApiUriBuilder.MakeBaseFolderUri(_host, folderId);
                metadata = new UpdateFolderMetadata { Name = newFolderName };
                requestData = new PostRequestData(
                    requestUri, RequestType.Put, "6", metadata, CancellationToken.None);

                var requestPost = await _requestFactory.CreateRequest(requestData);
                // The rename response is not read into Data, so the returned entity carries only
                // errors, if there are any.
                requestPost.GetSafeResponse();
            }, _logger);

            return folderEntity;
        }

        /// <summary>
        /// Delete a folder.
        /// </summary>
        /// <param name="folderId">The id of the folder to be deleted.</param>
        /// <returns>Nothing if successful.</returns>
        public async Task<Entity<Folder>> DeleteFolderAsync(int folderId)
        {
            var folderEntity = new Entity<Folder>();

            await folderEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                RequestData requestData;

                requestUri = ApiUriBuilder.MakeBaseFolderUri(_host, folderId);
                requestData = new RequestData(requestUri, RequestType.Delete, "6");

                var request = await _requestFactory.CreateRequest(requestData);
                // A delete fills in no Data; success means the entity has no errors.
                request.GetSafeResponse();
            }, _logger);

            return folderEntity;
        }
        #endregion

        #region Files Operation
        /// <summary>
        /// Gets specific file.
        /// </summary>
        /// <param name="fileId">The id of a file</param>
        /// <returns>The specific file requested.</returns>
        public async Task<Entity<File>> GetFileAsync(int fileId)
        {

            var fileEntity = new Entity<File>();

            await fileEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                RequestData requestData;

                requestUri = ApiUriBuilder.MakeFileBaseUri(_host, fileId);
                requestData = new RequestData(requestUri, RequestType.Get, "6");
                var request = await _requestFactory.CreateRequest(requestData);

                fileEntity.Data = await request.GetResponseAsync<File>();
            }, _logger);

            return fileEntity;
        }

        /// <summary>
        /// Rename file.
        /// </summary>
        /// <param name="fileId">The id of the file to be renamed.</param>
        /// <param name="newFileName">The new name of the file.</param>
        /// <returns>Nothing if successful.</returns>
        public async Task<Entity<File>> RenameFileAsync(int fileId, string newFileName)
        {
            var fileEntity = new Entity<File>();

            await fileEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                PostRequestData requestData;
                UpdateFileMetadata metaData;

                requestUri = ApiUriBuilder.MakeFileBaseUri(_host, fileId);
                metaData = new UpdateFileMetadata { Name = newFileName };
                requestData = new PostRequestData(
                    requestUri, RequestType.Put, "6", metaData, CancellationToken.None);

                var request = await _requestFactory.CreateRequest(requestData);
                request.GetSafeResponse();
            }, _logger);

            return fileEntity;
        }

        /// <summary>
        /// Upload file to a folder.
        /// </summary>
        /// <param name="filePath">The file to be uploaded.</param>
        /// <param name="folderId">The folder where the file will be uploaded.</param>
        /// <returns>The file that was uploaded.</returns>
        public async Task<Entity<File>> UploadFileToFolderAsync(
            string filePath, int folderId, IProgress<int> progress, CancellationToken cancellationToken = default)
        {
            var requestUri = ApiUriBuilder.MakeUploadFileToFolderUri(_host, folderId);
            // Uploads use API version "8.1", while every other call here uses "6".
            return await UploadFileInternalAsync(requestUri, filePath, "8.1",
                progress, cancellationToken);
        }

        /// <summary>
        /// Delete a file.
        /// </summary>
        /// <param name="fileId">The id of the file to be deleted.</param>
        /// <returns>Nothing if successful.</returns>
        public async Task<Entity<File>> DeleteFileAsync(int fileId)
        {
            var fileEntity = new Entity<File>();

            await fileEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                RequestData requestData;

                requestUri = ApiUriBuilder.MakeFileBaseUri(_host, fileId);
                requestData = new RequestData(requestUri, RequestType.Delete, "6");

                var requestDelete = await _requestFactory.CreateRequest(requestData);
                requestDelete.GetSafeResponse();
            }, _logger);

            return fileEntity;
        }

        /// <summary>
        /// Moves a file into a new folder.
        /// </summary>
        /// <param name="folderId">The folder where the file will be moved.</param>
        /// <param name="fileIds">The id of the file to be moved.</param>
        /// <returns>A list of <see cref="FileData"/>The move files.</returns>
        public async Task<Entity<FileData>> MoveFilesToFolderAsync(int folderId, params int[] fileIds)
        {
            var fileEntity = new Entity<FileData>();

            await fileEntity.InitializeAsync(async entity =>
            {
                Uri requestUri;
                RequestData requestData;
                MoveFileMetadata metaData;

                // All file ids go into the URI, and the destination folder goes in the JSON body.
                requestUri = ApiUriBuilder.MakeMoveFilesToFolderUri(_host, fileIds);
                metaData = new MoveFileMetadata { DestinationFolderId = folderId };
                requestData =
                    new PostRequestData(
                        requestUri, RequestType.PostJson, "6", metaData, CancellationToken.None);

                var request = await _requestFactory.CreateRequest(requestData);

                entity.Data = await request.GetResponseAsync<FileData>();
            }, _logger);
            return fileEntity;
        }
        #endregion

        #region Email Operations
        /// <summary>
        /// Attach the files to the mail and upload the files.
        /// </summary>
        /// <param name="sendData">The mail message whose attachments are uploaded.</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>True if there are no API errors.</returns>
        public async Task<bool> AttachFilesToMail(
            IMessage sendData, CancellationToken cancellationToken)
        {
            bool result = true;

            var entity = new Entity<string>();
            // An early cancellation returns true even though nothing was uploaded, so callers
            // cannot tell a cancelled call from a successful one by the result alone.
            if (cancellationToken.IsCancellationRequested)
                return result;

            await entity.InitializeAsync(async e =>
            {
                var user = await GetCurrentUserAsync();
                // The user lookup runs inside this callback, so a cancellation or a user error
                // simply ends the callback; a user error makes result false, and FilesId is left
                // untouched.
                if (cancellationToken.IsCancellationRequested
                    || user.Errors != null && user.Errors.Errors != null && user.Errors.Errors.Count > 0)
                {
                    if (!cancellationToken.IsCancellationRequested)
                        result = false;
                    return;
                }

                var uploadTasks = new List<Task<Entity<File>>>();

                foreach (var file in sendData.Attachments)
                {
                    // Every attachment goes to the current user's MydirId folder; each upload
                    // reports progress straight into its own attachment's Progress value.
                    var task = UploadFileToFolderAsync(file.FullPath, user.Data.MydirId,
                        new Progress<int>(i => file.Progress = i), cancellationToken);

                    uploadTasks.Add(task);
                }

                // All attachments upload in parallel; WhenAll waits for every upload, so one
                // failed upload does not stop the others, and each failure is read from its own
                // entity's Errors rather than from an exception.
                var files = await Task.WhenAll(uploadTasks);
                // After a cancellation, FilesId is not replaced, so a partial set of uploads is
                // never attached to the message.
                if (!cancellationToken.IsCancellationRequested)
                {
                    var filesId = new List<string>();
                    foreach (var file in files)
                    {
                        // Only uploads without errors add an id; any failed upload makes the
                        // method return false, while the ids of the uploads that succeeded are
                        // still stored on the message.
                        if (file.Errors == null || file.Errors.Errors == null || file.Errors.Errors.Count <= 0)
                        {
                            filesId.Add(file?.Data.Id.ToString());
                        }
                        else
                        {
                            result = false;
                        }
                    }

                    sendData.FilesId = filesId.ToArray();
                }
            }, _logger);

            if (entity.Errors != null && entity.Errors.Errors != null && entity.Errors.Errors.Count > 0)
                result = false;

            return result;
        }

        /// <summary>
        /// Attach the files to the mail and send the mail.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="sendData">The mail message to be sent.</param>
        /// <returns>True if there are no API errors.</returns>
        public async Task<Entity<bool>> SendMail(IMessage sendData, CancellationToken cancellationToken)
        {

            var entity = new Entity<bool>();

            // A cancelled call returns before any request is made, and the entity's Data stays at
            // its default of false.
            if (cancellationToken.IsCancellationRequested)
                return entity;

            await entity.InitializeAsync(async e =>
            {
                Mail mail;
                Uri requestUri;
                PostRequestData requestData;

                mail = new Mail
                {
                    Acl = sendData.Acl,
                    Body = sendData.Body,
                    Subject = sendData.Subject,
                    To = sendData.To.Split(new[] { ",", ";", " " }, StringSplitOptions.RemoveEmptyEntries),
                    Files = sendData.FilesId
                };

                // Expire is copied only when the expiry link is enabled; otherwise the mail keeps
                // its default Expire value.
                if (sendData.IsExpiryLinkEnabled)
                {
                    mail.Expire = sendData.Expire;
                }

                requestUri = ApiUriBuilder.MakeMailSendFileUri(_host);
                requestData = new PostRequestData(
                    requestUri, RequestType.PostJson, "6", mail, cancellationToken);
                var request = await _requestFactory.CreateRequest(requestData);
                request.GetSafeResponse();
                // Data becomes true only once the response has been awaited without the callback
                // ending early; a cancelled call returns the entity with Data still false.
                e.Data = true;
            }, _logger);

            return entity;
        }

        #endregion

        #region User Info
        public async Task<Entity<User>> GetCurrentUserAsync()
        {
            var entity = new Entity<User>();

            // AttachMailInfo fetches the current user and fills Data; it is also the user lookup
            // that the mail attachment flow depends on.
            await entity.InitializeAsync(AttachMailInfo, _logger);

            return entity;
        }

        public async Task<Entity<User>> GetUserAsync(int userId)
        {
            var entity = new Entity<User>();


            await entity.InitializeAsync(async e =>
            {
                Uri requestUri;
                RequestData requestData;

                requestUri = ApiUriBuilder.MakeGetUserUri(_host, userId);
                requestData = new RequestData(requestUri, RequestType.Get, "6");

                var request = await _requestFactory.CreateRequest(requestData);
                e.Data = await request.GetResponseAsync<User>();
            }, _logger);

            return entity;
        }
        #endregion

        #region Internal method
        async Task<Entity<File>> UploadFileInternalAsync(
            Uri requestUri, string filePath, string apiVersion,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            var entity = new Entity<File>();
            // A cancelled upload returns an entity with neither Data nor errors; AttachFilesToMail
            // only reaches this check while the token is cancelled, and in that case it skips the
            // id collection.
            if (cancellationToken.IsCancellationRequested)
                return entity;

            await entity.InitializeAsync(async e =>
            {
                FileRequestData data;

                // The same token is passed into the request data, so a cancellation can also stop
                // an upload that is already running.
                data = new FileRequestData(requestUri, RequestType.PostBytes, apiVersion, filePath, progress, cancellationToken);
                var request = await _requestFactory.CreateRequest(data);

                entity.Data = await request.GetResponseAsync<File>();
            }, _logger);

            return entity;
        }

        async Task AttachMailInfo(Entity<User> entity)
        {
            Uri requestUri;
            RequestData requestData;

            requestUri = ApiUriBuilder.MakeGetCurrentUserUri(_host);
            requestData = new RequestData(requestUri, RequestType.Get, "6");

            var request = await _requestFactory.CreateRequest(requestData);
            entity.Data = await request.GetResponseAsync<User>();
        }

        #endregion
    }
}
