namespace Syncit
{
    using Gallerel.L10N.StringRepository.Resources.Common;

    /// <summary>
    /// Captions of the start-up error box.
    /// </summary>
    internal static class LogMessage
    {
        public static string Error
        {
            get { return CommonResource.Error; }
        }
    }
}
