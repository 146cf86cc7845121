using System.Runtime.InteropServices;

namespace Gallerel.SystemManagement.TaskScheduler
{
    /// <summary>The Task Scheduler coclass (CLSID 0F87369F-A4E5-4CFC-BD3E-73E6154572DD); its default interface is ITaskService.</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
    public interface TaskScheduler : ITaskService
    {
    }
}
