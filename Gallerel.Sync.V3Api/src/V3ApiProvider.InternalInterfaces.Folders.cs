/*
 * Wraps the folder endpoints create and move. It follows the same pattern as the file calls: log
 * the path, build an HTTPS URI on the SyncConfig.Auth host, and pass the parameters to Execute for
 * a typed OperationResult.
 */
using System;
using System.Threading.Tasks;
using System.Security;

using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Params;
using Gallerel.Sync.V3Api.Results;

using Gallerel.Sync.V3Api.InternalInterfaces;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : IGallerelAPIv2, IFolders
    {
        public async Task<OperationResult<Folder>> create(create parameters)
        {
            this.Logger.WriteLine(Common.Severity.Debug, "/seos/v3/acfs/folders/create");
            UriBuilder builder;
            builder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth)
            {
                Path = "/seos/v3/acfs/folders/create"
            };

            return await Execute<create, Folder>(this, builder.Uri, parameters);
        }

        public async Task<OperationResult<MoveFolderPayload>> move(move parameters)
        {
            this.Logger.WriteLine(Common.Severity.Debug, "/seos/v3/acfs/folders/move");
            UriBuilder builder;
            builder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth)
            {
                Path = "/seos/v3/acfs/folders/move"
            };

            // Unlike create, which expects a Folder, move expects a MoveFolderPayload as its
            // result.
            return await Execute<move, MoveFolderPayload>(this, builder.Uri, parameters);
        }
    }
}
