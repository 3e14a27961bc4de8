/*
 * Connects a client to a named remoting service by opening the host's shared-memory pipe and a
 * client-access semaphore. Before each connection, Prepare takes the semaphore, reads the next
 * session id, signals the new-connection event and runs the pipe handshake with that id. Reset
 * closes the pipe and enables TryReconnect, which polls IsOpen, first with yields and then with 1
 * ms sleeps, until the pipe is open or the timeout passes, and then runs Prepare again.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'EventWaitHandle' is unsupported on: 'ios', 'maccatalyst', 'tvos'

namespace Brimeto.Remoting.IO
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    internal sealed class PipeClient : IDisposable
    {
        /// <summary>
        /// How long WaitClientAccessSemaphore waits before checking that the new-connection event
        /// still exists and waiting again.
        /// </summary>
        private static readonly TimeSpan ClientAccessSemaphoreWaitTimeout = TimeSpan.FromSeconds(5);    // Wait for a reasonable time.

        /// <summary>
        /// Any failure while opening the mapping, validating its header or opening the semaphore is
        /// reported as a service that does not exist, with the cause as the inner exception.
        /// </summary>
        private PipeClient(string name)
        {
            this.Name = name;

            try
            {
                // CA1416 'MemoryMappedFile' is unsupported on: 'ios' 13.0 and later, 'maccatalyst' 13.0 and later, 'tvos' 13.0 and later

                this.Pipe = MmfPipeStream.OpenExisting(PipeNames.GetPipeName(name));
                this.ClientAccessSemaphore = Semaphore.OpenExisting(PipeNames.GetClientAccessSemaphoreName(name));
            }
            catch (Exception ex)
            {
                this.Pipe?.Dispose();
                throw new RemotingIOException($"Cannot connect to remoting service '{name}' because it does not exist.", ex);
            }
        }

        public string Name { get; }

        internal IPipeStream PipeStream => this.Pipe;

        /// <summary>
        /// True only after Reset, once the pipe reports open.
        /// </summary>
        internal bool IsReadyToReconnect => this.CanReconnect && this.Pipe.IsOpen;

        private MmfPipeStream Pipe { get; }

        private EventWaitHandle NewConnectionWaitHandle { get; set; }

        private Semaphore ClientAccessSemaphore { get; }

        private bool CanReconnect { get; set; }

        private int SessionId { get; set; }

        private bool IsDisposed { get; set; }

        private string DebuggerDisplay => $"{nameof(PipeClient)}({this.Name})";

        /// <summary>
        /// Runs Prepare at once, so a client that is returned has completed the handshake.
        /// </summary>
        public static PipeClient Connect(string name)
        {
            var instance = new PipeClient(name);

            try
            {
                instance.Prepare();
            }
            catch
            {
                instance.Dispose();
                throw;
            }

            return instance;
        }

        /// <summary>
        /// Checks only that the new-connection event exists; the handle is disposed at once.
        /// </summary>
        public static bool Exists(string name)
        {
            if (EventWaitHandle.TryOpenExisting(PipeNames.GetNewConnectionWaitHandleName(name), out var handle))
            {
                handle.Dispose();
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }

            this.IsDisposed = true;

            this.ClientAccessSemaphore?.Dispose();
            this.NewConnectionWaitHandle?.Dispose();
            this.Pipe?.Dispose();

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes and rewinds the client side of the pipe. CanReconnect then allows a TryReconnect,
        /// and Prepare clears the flag again.
        /// </summary>
        public void Reset()
        {
            this.Pipe.Reset();
            this.CanReconnect = true;
        }

        /// <summary>
        /// A timeout of 0 checks once, a negative value waits without limit, and a positive value
        /// waits about that many milliseconds.
        /// </summary>
        public bool TryReconnect(int timeoutInMilliseconds = 0)
        {
            if (!this.CanReconnect)
            {
                throw new RemotingException("Cannot reconnect because this instance has not been reset.");
            }

            if (this.Pipe.IsOpen)
            {
                this.Prepare();
                return true;
            }

            if (timeoutInMilliseconds == 0)
            {
                return false;
            }

            // These yields run before the deadline is set, so the total wait can exceed
            // timeoutInMilliseconds.
            for (var i = 0; i < 1000; i++)
            {
                Thread.Yield();

                if (this.Pipe.IsOpen)
                {
                    this.Prepare();
                    return true;
                }
            }

            var isInfinite = timeoutInMilliseconds < 0;
            var timeoutTick = isInfinite ? long.MaxValue : DateTime.UtcNow.Ticks + (TimeSpan.TicksPerMillisecond * timeoutInMilliseconds);

            Thread.Sleep(0);

            while (!this.Pipe.IsOpen)
            {
                if (!isInfinite)
                {
                    if (DateTime.UtcNow.Ticks > timeoutTick)
                    {
                        return false;
                    }
                }

                Thread.Sleep(1);
            }

            this.Prepare();
            return true;
        }

        /// <summary>
        /// Takes the access semaphore, reads the next session id, signals the new-connection event,
        /// then handshakes with that id. A full memory barrier separates the signal from the
        /// handshake.
        /// </summary>
        private void Prepare()
        {
            this.CanReconnect = false;
            this.WaitClientAccessSemaphore();
            this.SessionId = this.Pipe.GetNextSessionId();
            this.NewConnectionWaitHandle.Set();
            Thread.MemoryBarrier();
            this.Pipe.ClientHandshake(this.SessionId);
        }

        /// <summary>
        /// After each timed-out wait, opens the new-connection event to confirm the service still
        /// exists, and throws if it does not. The check handle is disposed and set to null, so it
        /// is opened again once the semaphore is held.
        /// </summary>
        private void WaitClientAccessSemaphore()
        {
            while (!this.ClientAccessSemaphore.WaitOne(ClientAccessSemaphoreWaitTimeout))
            {
                this.NewConnectionWaitHandle?.Dispose();

                try
                {
                    this.NewConnectionWaitHandle = EventWaitHandle.OpenExisting(PipeNames.GetNewConnectionWaitHandleName(this.Name));

                    // The server must have been restarted.
                    // Check the handle is alive to ensure the server is working properly.

                    this.NewConnectionWaitHandle.Dispose();
                    this.NewConnectionWaitHandle = null;
                }
                catch (Exception ex)
                {
                    throw new RemotingIOException($"Cannot connect to remoting service '{this.Name}' because it does not exist.", ex);
                }
            }

            try
            {
                if (this.NewConnectionWaitHandle == null)
                {
                    this.NewConnectionWaitHandle = EventWaitHandle.OpenExisting(PipeNames.GetNewConnectionWaitHandleName(this.Name));
                }
            }
            catch (Exception ex)
            {
                // Releases the semaphore slot taken above before throwing, so a failed open does
                // not keep holding it.
                this.ClientAccessSemaphore.Release();

                throw new RemotingIOException($"Cannot connect to remoting service '{this.Name}' because it does not exist.", ex);
            }
        }
    }
}

#pragma warning restore CA1416 // This call site is reachable on all platforms. 'EventWaitHandle' is unsupported on: 'ios', 'maccatalyst', 'tvos'
