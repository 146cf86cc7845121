namespace Gallerel.EnterpriseApi.Utilities.UtilityModels
{
    ///<remarks>Post is used for uploading files to the server</remarks>
    internal enum RequestType
    {
        /// <summary>
        /// THe Get request type
        /// </summary>
        Get,

        /// <summary>
        /// THe PostJSON request type. Used for all POST requests
        /// </summary>
        PostJson,

        /// <summary>
        /// The PostFile request type. To upload files only
        /// </summary>
        PostBytes,

        /// <summary>
        /// THe Delete request type
        /// </summary>
        Delete,

        /// <summary>
        /// THe Put request type
        /// </summary>
        Put,

	    /// <summary>
	    /// The order of the values defines their numbers, so new members go at the end to keep
	    /// existing values the same.
	    /// </summary>
	    Patch
    }
}
