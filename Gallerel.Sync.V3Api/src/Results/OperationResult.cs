using System;

namespace Gallerel.Sync.V3Api.Results
{
    /// <summary>
    /// Generic class used to return results from operations
    /// </summary>
    /// <typeparam name="T">the type of the payload objects list or single object</typeparam>
    [Serializable]
    public class OperationResult<T> where T : class
    {
        /// <summary>
        /// The result payload
        /// </summary>
        public T payload = default(T);

        /// <summary>
        /// Error if any (-1 means error is not yet set)
        /// </summary>
        public int error = -1;

        /// <summary>
        /// Returns true if there is an error demarcated in the results object
        /// </summary>
        /// <returns>true if there is an error, false for no error</returns>
        public bool HasError()
        {
            // Since error starts at -1, a result whose error was never set counts as failed; only
            // 0 means success.
            return error != 0;
        }
    }
}
