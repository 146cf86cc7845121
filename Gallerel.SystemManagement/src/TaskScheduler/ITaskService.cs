using System.Reflection;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace Gallerel.SystemManagement.TaskScheduler
{
    /// <summary>Provides access to the Task Scheduler service.</summary>
    [ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), DefaultMember("TargetServer")]
    public interface ITaskService
    {
        /// <summary>Gets a folder within the Task Scheduler 2.0 namespace.</summary>
        /// <param name="Path">
        /// <para>The path to the folder to retrieve. The <c>folder\subfolder</c> format is used, where the subfolder maps to the levels under the specified folder.</para>
        /// <para>
        /// The literal path of the root Task Scheduler folder is &quot;<c>\</c>.&quot; To retrieve subfolders under this folder, prepend the single backslash to create a literal path,
        /// for example, <c>\FolderName</c> or <c>\FolderName\SubFolderName</c>
        /// </para>
        /// </param>
        /// <returns>The folder as an ITaskFolder object.</returns>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);

        /// <summary>Connects to a computer for access and possible modification of tasks.</summary>
        /// <param name="serverName">
        /// <para>
        /// Specifies the name of the target computer. The local computer is the default if serverName is null or omitted, or if
        /// serverName is equal to the local computer name.
        /// </para>
        /// </param>
        /// <param name="user">
        /// <para>The user name that is used during this connection. If <c>null</c> the credentials of the currently logged in user are used.</para>
        /// </param>
        /// <param name="domain">
        /// <para>The domain of the user name parameter. If <c>null</c> the current domain is used.</para>
        /// </param>
        /// <param name="password">
        /// <para>The password for the user name. This parameter is ignored if the user parameter is missing or <c>null</c>.</para>
        /// </param>
        [DispId(4)]
        void Connect([In, Optional, MarshalAs(UnmanagedType.Struct)]object serverName, [In, Optional, MarshalAs(UnmanagedType.Struct)]object user,
            [In, Optional, MarshalAs(UnmanagedType.Struct)]object domain, [In, Optional, MarshalAs(UnmanagedType.Struct)]object password);
    }
}
