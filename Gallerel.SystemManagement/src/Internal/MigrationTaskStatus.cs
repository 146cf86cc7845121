/*
 * Plain holder pairing a UserSignIn with flags for migration errors and renamed files.
 */
using Gallerel.Sync.Common;

namespace Gallerel.SystemManagement.Internal
{
    internal class MigrationTaskStatus
    {
        public UserSignIn UserSignIn;
        public bool HasMigrationErrors;
        public bool SomeFilesRenamed;
    }
}
