using System.Reflection;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace Gallerel.SystemManagement.TaskScheduler
{
    /// <summary>Represents a task that is registered with the Task Scheduler.</summary>
    [ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), DefaultMember("Path"), Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
    public interface IRegisteredTask
    {
        /// <summary>
        /// Runs the registered task immediately.
        /// </summary>
        /// <param name="params">Parameter to pass to the task.</param>
        /// <returns>The running instance of the task.</returns>
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IRunningTask Run([In, MarshalAs(UnmanagedType.Struct)]object @params);
    }
}
