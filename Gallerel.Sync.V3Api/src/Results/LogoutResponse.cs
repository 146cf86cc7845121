using System;

namespace Gallerel.Sync.V3Api.Results
{
    #region User Logout

    /// <summary>
    /// Results from the logout operation
    /// </summary>
    [Serializable]
    public class LogoutResponse
    {
        /// <summary>
        /// Error if any
        /// </summary>
        public int error = -1; // Set error on failure by default

        /// <summary>
        /// The result code
        /// </summary>
        public string result_code;

        /// <summary>
        /// The result description
        /// </summary>
        public string result_msg;

        /// <summary>
        /// Returns true if an error is detected
        /// </summary>
        /// <returns></returns>
        public bool HasError()
        {
            // Both checks must fail for an error: a result_code of "0" or an error of 0 is enough
            // to count as success.
            return (result_code != 0.ToString() && error != 0);
        }
    }

    #endregion
}
