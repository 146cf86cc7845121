/*
 * Declares asynchronous folder create and move operations; Move's result wraps a MoveFolderPayload
 * rather than a Folder.
 */
using System.Threading.Tasks;
using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;

namespace Gallerel.Sync.V3Api.InternalInterfaces {
    public interface IFolders {
        Task<OperationResult<Folder>> Add(create parameters);
        Task<OperationResult<MoveFolderPayload>> Move(move parameters);
    }
}
