/*
 * Declares the asynchronous file operations (remove, get info and download), each resolving to an
 * OperationResult wrapping its payload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.V3Api.Parameters.files;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;

namespace Gallerel.Sync.V3Api.InternalInterfaces {
    public interface IFiles {
        Task<OperationResult<File>> Remove(fileBase parameters);
        Task<OperationResult<File>> GetInfo(getInfo parameters);
        /// <summary>
        /// Callers that omit checkFileSize pass true, while the cancellation token and progress
        /// reporter have no defaults and must always be supplied.
        /// </summary>
        Task<OperationResult<Results.Results.Folders.Files.Download>> Download(download parameters,CancellationToken cancellationToken,IProgress<int> progressProvider, bool checkFileSize = true);
    }
}
