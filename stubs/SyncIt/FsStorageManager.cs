// Stand-in for FsStorageManager of Gallerel.FSSync, which registers the Explorer shell extension
// on the sync folder and can't be had. It keeps the registered folder's setting and registers
// nothing in Explorer.
namespace Gallerel.FSSync
{
    using System.Threading.Tasks;

    using Gallerel.Sync.Common;

    internal class FsStorageManager
    {
        private static ShellExtenstions _extensions = new ShellExtenstions();

        public void RemoveShellExt(string folder)
        {
            _extensions = new ShellExtenstions();
        }

        public Task SetShellExtenstions(string folder, bool isMenuOnly)
        {
            _extensions = new ShellExtenstions { Folder = folder, IsMenuOnly = isMenuOnly };
            return Task.CompletedTask;
        }

        public ShellExtenstions GetExtenstions()
        {
            return _extensions;
        }
    }
}
