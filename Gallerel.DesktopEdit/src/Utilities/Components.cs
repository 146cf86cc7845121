using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.DesktopEdit.Utilities
{
    /// <summary>
    ///     Defines components to inject for library functions.
    /// </summary>
    internal static class Components
    {
        /// <summary>
        /// The host assigns these before library calls. Until then each property is null.
        /// </summary>
        internal static ILogger Logger { get; set; }

        internal static IBrandableStrings BrandableStrings { get; set; }

        internal static IServerFacade ServerFacade { get; set; }
    }
}
