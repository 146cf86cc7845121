using System.Reflection;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace Gallerel.SystemManagement.TaskScheduler
{
    /// <summary>Represents a folder that holds registered tasks.</summary>
    [ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), DefaultMember("Path"), Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC")]
    public interface ITaskFolder
    {
        /// <summary>Returns a task that is registered to the folder.</summary>
        /// <param name="Path">
        /// <para>The path to the task that you want to get. The <c>folder\subfolder\taskname</c> format is used, where the subfolder maps to the levels under the folder.</para>
        /// <para>The literal path of the root Task Scheduler folder is &quot;<c>\</c>&quot; (e.g. <c>\TaskName</c> or <c>\Folder\Folder\TaskName</c>).</para>
        /// </param>
        /// <returns>An <see cref="IRegisteredTask"/> object that is registered to the folder.</returns>
        [DispId(7)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask GetTask([In, MarshalAs(UnmanagedType.BStr)] string Path);
    }
}
