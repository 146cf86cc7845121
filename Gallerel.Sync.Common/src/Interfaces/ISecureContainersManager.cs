/*
 * Manages secure containers and the virtual drive each one appears as. It checks system
 * requirements, sets a container up, locks, unlocks and wipes containers, and migrates files
 * between a container and the sync folder. Each stage is announced through its own event, such as
 * creating and formatting, encrypting, connecting, querying and checking files, sizing, building
 * the destination tree, moving files, moving the repository file and cleaning the source. A caller
 * can follow these events to show progress, and the progress events carry an int and a long.
 * Failures come as an error text with a flag, or as a read-only collection of exceptions for setup
 * and for migration into a container.
 */
namespace Gallerel.Sync.Common.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public interface ISecureContainersManager
    {
        event Action<string, bool> Error;

        event Action CreatingAndFormattingVirtualDrive;

        event Action EncryptingDrive;

        event Action ConnectingToContainer;

        event Action<string> ContainerConnected;

        event Action<string> ContainerCreated;

        event Action LockingContainer;

        event Action ContainerLocked;

        event Action CreatingContainer;

        event Action<string, string> MigrationStarted;

        event Action QueryingFilesToMove;

        event Action CheckingForLockedFiles;

        event Action CalculatingTotalFilesSizeToMove;

        event Action CreatingDestinationTree;

        event Action<int, long> MovingFiles;

        event Action<int, long> MovingFilesProgress;

        event Action<int, long> CheckingFilesProgress;

        event Action MovingRepositoryFile;

        event Action CleaningSourceFolder;

        event Action MigrationCompleted;

        event Action MigrationToSyncFolderSucceed;

        event Action WipingContainer;

        event Action<ReadOnlyCollection<Exception>> MigrationToSecureContainerFailed;

        event Action<List<string>> AskUserToCloseLockedFiles;

        /// <summary>
        /// Occurs when user set secure container.
        /// </summary>
        event Action<UserSignIn> SetSecureContainerSucceed;

        /// <summary>
        /// Occurs when error occurs while user tries to set secure container.
        /// </summary>
        event Action<ReadOnlyCollection<Exception>> SetSecureContainerFailed;

        /// <summary>
        /// Answers whether a container can be used here and returns the explanation through
        /// errorMessage.
        /// </summary>
        bool IsSystemMeetsRequirements(out string errorMessage);

        bool SetSecureContainer();

        bool LockSecureContainer(out string holdingProcesses, bool showHoldingProcesses = true);

        void WipeContainers();

        bool MigrateToSyncFolder();

        string GetAppDataFilePathForSecureContainers();

        bool IsContainerReady { get; }

        void UnlockSecureContainer();
    }
}
