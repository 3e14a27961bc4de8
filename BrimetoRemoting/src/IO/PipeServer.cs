/*
 * Hosts one end of a memory-mapped pipe and serves clients one at a time on a background thread.
 * The constructor creates the pipe and two named OS objects derived from the server name. One is
 * an auto-reset event that a client signals to announce itself. The other is a semaphore, starting
 * at 0 with a maximum of 1, that the loop releases each time it is ready for the next client.
 * MainLoop then runs the handshake, passes the shared pipe to OnConnection on the same thread and
 * resets the pipe afterwards. Dispose and TerminateWithoutDispose both stop the loop by cancelling
 * the token and setting the event, so the blocked wait returns.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Remoting.IO
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    internal sealed class PipeServer : IDisposable
    {
        /// <summary>
        /// Grace period, in milliseconds, that PostponedDispose waits before checking whether the
        /// loop thread has ended and releasing the handles.
        /// </summary>
        public static readonly int PostponedServerDisposeDelayInMilliseconds = 10000;

        private CancellationTokenSource ServerCancellationTokenSource { get; } = new CancellationTokenSource();

        private PipeServer(string name, int blockSize, int blockCount, Action<IPipeStream> onConnection)
        {
            Name = name;
            OnConnection = onConnection ?? throw new ArgumentNullException(nameof(onConnection));

            Pipe = MmfPipeStream.CreateNew(PipeNames.GetPipeName(name), blockSize, blockCount, false);

            // The event's name is visible to other processes; created is false when an object of
            // that name already exists, so a second server on the same name is refused.
            NewConnectionWaitHandle = new EventWaitHandle(
                false, EventResetMode.AutoReset, PipeNames.GetNewConnectionWaitHandleName(name), out bool created);

            if (!created)
            {
                Dispose();
                throw new InvalidOperationException($"Mutex '{ PipeNames.GetNewConnectionWaitHandleName(name) }' is already created.");
            }

            // Starts at 0 so no client can enter before MainLoop's first Release; the maximum of 1
            // admits one client per loop iteration.
            ClientAccessSemaphore = new Semaphore(
                0, 1, PipeNames.GetClientAccessSemaphoreName(name), out created);

            if (!created)
            {
                Dispose();
                throw new InvalidOperationException($"Semaphore '{ PipeNames.GetClientAccessSemaphoreName(name) }' is already created.");
            }

            // A background thread, so a loop blocked on the event does not keep the process alive.
            ServerThread = new Thread(MainLoop) { Name = $"rem:{name}", IsBackground = true };
            ServerThread.Start();
        }

        public string Name { get; }

        private MmfPipeStream Pipe { get; }

        private EventWaitHandle NewConnectionWaitHandle { get; set; }

        private Semaphore ClientAccessSemaphore { get; }

        private Action<IPipeStream> OnConnection { get; }

        private Thread ServerThread { get; }

        private bool IsDisposed { get; set; }

        private string DebuggerDisplay => $"PipeServer({Name})";

        public static PipeServer Start(string name, int blockSize, int blockCount, Action<IPipeStream> onConnection)
            => new PipeServer(name, blockSize, blockCount, onConnection);

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;

            // The constructor failed before the loop started: there is no loop to stop and no
            // client slot to take, only the handles it opened.
            if (ServerThread == null)
            {
                DisposeHandles();
                return;
            }

            // Takes the client slot with a 10 ms wait. Success means the slot the loop released
            // was still unclaimed, so the loop is parked on the event and can be woken and joined.
            // A timeout means the loop may be inside a connection, so disposal is deferred.
            bool isClientConnecting = ClientAccessSemaphore.WaitOne(10);

            ServerCancellationTokenSource.Cancel();

            // Wakes the loop's WaitOne; the loop then sees the cancelled token and exits.
            NewConnectionWaitHandle?.Set();

            if (!isClientConnecting)
            {
                PostponedDispose();
                return;
            }

            ServerThread.Join();
            DisposeHandles();

            GC.SuppressFinalize(this);
        }

        internal void TerminateWithoutDispose()
        {
            ServerCancellationTokenSource.Cancel();
            NewConnectionWaitHandle.Set();

            // Waits for MainLoop to return, including any OnConnection call still in progress.
            ServerThread.Join();

            Pipe.Reset(true);
            Pipe.TestClearSharedState();

            NewConnectionWaitHandle.Dispose();
            // Set to null so that later Dispose calls skip it through their null-conditional
            // accesses.
            NewConnectionWaitHandle = null;
        }

        private void DisposeHandles()
        {
            ClientAccessSemaphore?.Dispose();
            NewConnectionWaitHandle?.Dispose();
            Pipe?.Dispose();
        }

        private void PostponedDispose()
        {
            // Captured for the delayed continuation, which runs on a thread-pool thread after this
            // method has returned.
            var serverThread = ServerThread;

            Pipe.Reset(true);

            Task.Delay(PostponedServerDisposeDelayInMilliseconds)
                .ContinueWith(delayTask =>
                {
                    // Handles are released only when the loop has ended; otherwise they stay open
                    // and a warning is traced.
                    if (!serverThread.IsAlive)
                    {
                        DisposeHandles();
                    }
                    else
                    {
                        Trace.TraceWarning(
                            "The main loop thread #{0} of the server {1} has not terminated itself. It may have a deadlock condition.",
                            serverThread.ManagedThreadId, Name);
                    }
                })
                .ConfigureAwait(false);
        }

        private void MainLoop()
        {
            var cancellationToken = ServerCancellationTokenSource.Token;

            while (!cancellationToken.IsCancellationRequested)
            {
                // Full fence before the release that lets a client in, so the previous iteration's
                // pipe reset is ordered ahead of it.
                Thread.MemoryBarrier();
                ClientAccessSemaphore.Release();
                NewConnectionWaitHandle.WaitOne();

                // Dispose sets the event only to wake this wait, so cancellation is checked again
                // before the pipe is touched.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    Pipe.ServerHandshake();

                    OnConnection(Pipe);
                }
                catch (Exception exception)
                {
                    // A failure in one connection is traced, and the loop goes on to serve the
                    // next client.
                    Trace.TraceError("{0} main loop exception: {1}", nameof(PipeServer), exception);
                }
                finally
                {
                    // After cancellation the disposal paths reset or dispose the pipe themselves.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        Pipe.Reset(false);
                    }
                }
            }
        }
    }
}
