// Stand-in for the overlay-icon pipe server of Gallerel.FSSync (the Explorer shell extension),
// which can't be had. It answers a file path, one line per connection, with the engine's icon
// state for it: "synced", "inprocess", "notsynced" or "none".
namespace Gallerel.FSSync.Common
{
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;

    using Gallerel.Sync.Common.Interfaces;

    internal class SystemIONamedPipeServer
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public void Run(ISyncEngine syncEngine)
        {
            Task.Run(async () =>
            {
                while (!_cancellation.IsCancellationRequested)
                {
                    using (var pipe = new NamedPipeServerStream("SyncItOverlay", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                                PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipe.WaitForConnectionAsync(_cancellation.Token);
                        var reader = new StreamReader(pipe);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        var path = await reader.ReadLineAsync();
                        await writer.WriteLineAsync(syncEngine.InProcessIcon(path) ? "inprocess"
                            : syncEngine.AutoSyncSyncedIcon(path) || syncEngine.NonAutoSyncSyncedIcon(path) ? "synced"
                            : syncEngine.NotSyncedIcon(path) ? "notsynced" : "none");
                    }
                }
            });
        }

        public void Close()
        {
            _cancellation.Cancel();
        }
    }
}
