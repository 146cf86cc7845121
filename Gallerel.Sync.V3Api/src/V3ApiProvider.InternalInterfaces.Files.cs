/*
 * Wraps the file endpoints under /seos/v3/acfs/files: getInfo, download and delete. Each method
 * logs the endpoint path at debug level and builds an HTTPS URI from the SyncConfig.Auth host plus
 * that path. It then hands its parameters to the shared Execute helper, which returns an
 * OperationResult typed by the expected payload.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security;

using GallerelFile = Gallerel.Sync.V3Api.PayloadObjects.File;
using Gallerel.Sync.V3Api.Parameters.files;
using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.Results.Results.Folders.Files;
using Gallerel.Sync.V3Api.Results;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider
    {
        public async Task<OperationResult<GallerelFile>> getInfo(getInfo parameters)
        {
            this.Logger.WriteLine(Common.Severity.Debug, "/seos/v3/acfs/files/getInfo");
            UriBuilder builder;
            // The object initializer sets Path after the builder is created, so the final URI is
            // the auth host followed by this endpoint path.
            builder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth)
            {
                Path = "/seos/v3/acfs/files/getInfo"
            };

            return await Execute<getInfo, GallerelFile>(this, builder.Uri, parameters);
        }

        public async Task<OperationResult<Download>> download(download parameters,
            CancellationToken cancellationToken,
            bool checkFileSize,
            IProgress<int> progressProvider)
        {
            this.Logger.WriteLine(Common.Severity.Debug, "/seos/v3/acfs/files/download");
            UriBuilder builder;
            builder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth)
            {
                Path = "/seos/v3/acfs/files/download"
            };

            // Only download passes a cancellation token, the checkFileSize flag and a progress
            // reporter to Execute; the other calls use the shorter overload.
            return await Execute<download, Download>(this, builder.Uri, parameters, cancellationToken, checkFileSize, progressProvider);
        }

        public async Task<OperationResult<GallerelFile>> delete(fileBase parameters)
        {
            this.Logger.WriteLine(Common.Severity.Debug, "/seos/v3/acfs/files/delete");
            UriBuilder builder;
            builder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth)
            {
                Path = "/seos/v3/acfs/files/delete"
            };

            // Delete takes the base file parameter type and expects the deleted file's payload
            // back.
            return await Execute<fileBase, GallerelFile>(this, builder.Uri, parameters);
        }
    }
}
