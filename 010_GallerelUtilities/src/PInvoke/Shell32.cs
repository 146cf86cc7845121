using System.Security.Principal;

namespace Gallerel.Utilities.PInvoke
{
    public static class Shell32
    {
        /// <summary>
        /// True when the current user runs with administrator rights.
        /// </summary>
        public static bool IsUserAnAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
