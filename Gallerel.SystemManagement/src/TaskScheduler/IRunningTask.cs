using System.Runtime.InteropServices;

namespace Gallerel.SystemManagement.TaskScheduler
{
    /// <summary>A running instance of a task (taskschd.dll).</summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("653758FB-7B9A-4F1E-A471-BEEB8E9B834E")]
    public interface IRunningTask
    {
    }
}
