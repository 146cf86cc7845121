namespace Syncit
{
    using System;

    public static class PathManager
    {
        /// <summary>
        /// The Windows user name (the owner of the secure container).
        /// </summary>
        public static string UserName
        {
            get { return Environment.UserName; }
        }
    }
}
