/*
 * Provides a two-way byte stream over one memory-mapped file that holds two rings of fixed-size
 * blocks, one ring per direction, each with an int length slot per block. The host builds a
 * Header, creates the mapping and clears the shared state. The client opens the mapping, then
 * checks the magic number and that every region fits. Each side binds regions A and B and four
 * named events crosswise, so one side's write ring is the other's read ring. A writer fills its
 * current block, publishes the length in that block's slot and moves on; a reader takes a
 * non-negative length, consumes the block, frees the slot and moves on. A length of zero means end
 * of stream, and a negative length means nothing has been pushed yet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using Brimeto.Remoting.Memory;

namespace Brimeto.Remoting.IO
{
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    internal sealed partial class MmfPipeStream : Stream, IPipeStream
    {
        private const int StatusBufferClosed = 44510;
        private const int StatusBufferOpen = 65226;
        /// <summary>
        /// Role tags that go in the first int of a handshake block: each side sends its own tag and
        /// rejects any reply that does not carry the other side's tag.
        /// </summary>
        private const uint HandshakeHost = 3199925962u;
        private const uint HandshakeClient = 231735744u;

        /// <summary>
        /// Layout at the start of the mapping, written by the host and read back by the client;
        /// every offset field below is copied from it.
        /// </summary>
        private readonly Header header;
        private readonly MemoryMappedFile mmf;
        private readonly MemoryMappedViewAccessor mmfView;
        /// <summary>
        /// Base address of the whole view. It stays valid because the constructor pins the view
        /// handle with DangerousAddRef until Dispose releases it, and every pointer-based member
        /// indexes from it.
        /// </summary>
        private readonly IntPtr mmfPointer;

        /// <summary>
        /// Byte offsets from mmfPointer, chosen per role so that this side's write regions are the
        /// peer's read regions.
        /// </summary>
        private readonly int readBlocksOffset;
        private readonly int writeBlocksOffset;
        private readonly int readBlockLengthsOffset;
        private readonly int writeBlockLengthsOffset;
        private readonly int readStatusOffset;
        private readonly int writeStatusOffset;
        private readonly int sessionOffset;

        /// <summary>
        /// Named auto-reset events shared with the peer: "pushed" wakes a reader after a block is
        /// published, and "released" wakes a writer after a block is freed.
        /// </summary>
        private readonly EventWaitHandle readBlocksPushed;
        private readonly EventWaitHandle readBlocksReleased;
        private readonly EventWaitHandle writeBlocksPushed;
        private readonly EventWaitHandle writeBlocksReleased;

        /// <summary>
        /// Ring cursors: the block being consumed or filled, and the byte offset within that block.
        /// </summary>
        private BlockIndex readBlockIndex;
        private int readPosition;
        private BlockIndex writeBlockIndex;
        private int writePosition;
        private int pushNotificationThreshold;
        /// <summary>
        /// A quarter of blockCount, but at least 1. ReleaseReadBlock signals the writer only when
        /// the new index is a multiple of it, so with 16 blocks it signals at indexes 0, 4, 8 and
        /// 12.
        /// </summary>
        private int releaseNotificationThreshold;
        /// <summary>
        /// -1 means no read block is held, so the first read always acquires one (readPosition 0
        /// &gt;= -1).
        /// </summary>
        private int readLength = -1;

        /// <summary>
        /// The host builds the header from the requested sizes, creates the named mapping and
        /// writes the header; the client opens the mapping and reads the header. Both then map the
        /// full file, pin the view and open the shared events.
        /// </summary>
        private MmfPipeStream(string name, bool isHost, int blockSize, int blockCount)
        {
            this.Name = name;
            this.IsHost = isHost;

            if (!isHost)
            {
                // A client always takes its sizes from the host's header, so any values passed in
                // are only reported.
                if (blockSize != 0 || blockCount != 0)
                {
                    Trace.TraceWarning($"{nameof(MmfPipeStream)}: {nameof(blockSize)} and {nameof(blockCount)} are ignored for the client.");
                }
            }

            if (isHost)
            {
                this.header = new Header(blockSize, blockCount);
                this.mmf = MemoryMappedFile.CreateNew(name, this.header.totalSize);

                // Only a header-sized prefix is mapped to write the struct; the full view is
                // created further down.
                using (var view = this.mmf.CreateViewAccessor(0, Header.HeaderSize))
                {
                    view.Write(0, ref this.header);
                }
            }
            else
            {
                this.mmf = MemoryMappedFile.OpenExisting(name);

                using (var view = this.mmf.CreateViewAccessor(0, Header.HeaderSize))
                {
                    view.Read(0, out this.header);
                    // Only the magic number is checked here; sizes and offsets are checked against
                    // the full view in HeaderFitsView. A wrong one releases the mapping, as there.
                    try
                    {
                        this.header.EnsureValid();
                    }
                    catch
                    {
                        this.mmf.Dispose();
                        throw;
                    }
                }
            }

            // Maps the whole file, so Capacity reflects the size of the mapping the host created.
            this.mmfView = this.mmf.CreateViewAccessor();

            // Only the client validates the layout, because the host computed it itself. The view
            // and mapping are released here because the constructor throws before Dispose could
            // ever run.
            if (!isHost && !this.HeaderFitsView())
            {
                this.mmfView.Dispose();
                this.mmf.Dispose();
                throw Exceptions.CorruptedInternalState("The header layout does not fit the shared memory.");
            }

            // Pins the view handle so the raw pointer taken next stays usable; Dispose balances
            // this with DangerousRelease.
            var refAdded = false;
            this.mmfView.SafeMemoryMappedViewHandle.DangerousAddRef(ref refAdded);
            this.mmfPointer = this.mmfView.SafeMemoryMappedViewHandle.DangerousGetHandle();

            // This EventWaitHandle constructor creates the named event or opens the existing one,
            // so host and client share the same four events whichever starts first.
            var semaphoreA = new EventWaitHandle(false, EventResetMode.AutoReset, PipeNames.GetBufferSignalSemaphoreName(name, 'A'), out _);
            var semaphoreB = new EventWaitHandle(false, EventResetMode.AutoReset, PipeNames.GetBufferSignalSemaphoreName(name, 'B'), out _);
            var semaphoreC = new EventWaitHandle(false, EventResetMode.AutoReset, PipeNames.GetBufferSignalSemaphoreName(name, 'C'), out _);
            var semaphoreD = new EventWaitHandle(false, EventResetMode.AutoReset, PipeNames.GetBufferSignalSemaphoreName(name, 'D'), out _);

            // The host reads A and writes B, and the client reads B and writes A. The events cross
            // the same way, so the host's readBlocksPushed (A) is the client's writeBlocksPushed.
            if (isHost)
            {
                this.readBlocksOffset = this.header.blocksOffsetA;
                this.writeBlocksOffset = this.header.blocksOffsetB;

                this.readBlockLengthsOffset = this.header.blockLengthsOffsetA;
                this.writeBlockLengthsOffset = this.header.blockLengthsOffsetB;

                this.readStatusOffset = this.header.statusOffsetA;
                this.writeStatusOffset = this.header.statusOffsetB;
                this.sessionOffset = this.header.sessionOffset;

                this.readBlocksPushed = semaphoreA;
                this.writeBlocksPushed = semaphoreB;
                this.readBlocksReleased = semaphoreC;
                this.writeBlocksReleased = semaphoreD;
            }
            else
            {
                this.readBlocksOffset = this.header.blocksOffsetB;
                this.writeBlocksOffset = this.header.blocksOffsetA;

                this.readBlockLengthsOffset = this.header.blockLengthsOffsetB;
                this.writeBlockLengthsOffset = this.header.blockLengthsOffsetA;

                this.readStatusOffset = this.header.statusOffsetB;
                this.writeStatusOffset = this.header.statusOffsetA;
                this.sessionOffset = this.header.sessionOffset;

                this.readBlocksPushed = semaphoreB;
                this.writeBlocksPushed = semaphoreA;
                this.readBlocksReleased = semaphoreD;
                this.writeBlocksReleased = semaphoreC;
            }

            // With 10 blocks each threshold is 10/4 = 2; with 3 blocks, 3/4 = 0 is raised to 1.
            this.pushNotificationThreshold = Math.Max(1, this.header.blockCount / 4);
            this.releaseNotificationThreshold = Math.Max(1, this.header.blockCount / 4);

            // Only the host clears lengths, statuses and handshake words, so a client opening a
            // pipe does not overwrite state that is already in use.
            if (isHost)
            {
                this.ClearSharedState();
            }
        }

        /// <summary>
        /// The finalizer passes disposing false, so only IsDisposed is set and no shared state or
        /// handle is touched.
        /// </summary>
        ~MmfPipeStream()
        {
            this.Dispose(disposing: false);
        }

        public string Name { get; }

        public bool IsHost { get; }

        public bool IsOpen => this.UnsafeAreBuffersOpen();

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        /// <summary>
        /// Length and Position are unavailable because the data flows through a ring and has no
        /// fixed size or position.
        /// </summary>
        public override long Length => throw Exceptions.SeekingIsNotSupported();

        public override long Position { get => throw Exceptions.SeekingIsNotSupported(); set => throw Exceptions.SeekingIsNotSupported(); }

        /// <summary>
        /// When true, WriteByte and every chunk copied by Write push the block at once, instead of
        /// only when it fills.
        /// </summary>
        public bool AutoFlush { get; set; }

        public Stream AsStream() => this;

        private bool IsDisposed { get; set; }

        private string DebuggerDisplay => $"{nameof(MmfPipeStream)}({this.Name})";

        /// <summary>
        /// Header rounds blockSize up, and blockCount sets the ring length for both directions.
        /// </summary>
        public static MmfPipeStream CreateNew(string name, int blockSize, int blockCount, bool autoFlush = false)
        {
            return new MmfPipeStream(name, true, blockSize, blockCount) { AutoFlush = autoFlush };
        }

        /// <summary>
        /// Passes zero sizes so the constructor issues no warning; the layout comes from the host's
        /// header.
        /// </summary>
        public static MmfPipeStream OpenExisting(string name, bool autoFlush = false)
        {
            return new MmfPipeStream(name, false, 0, 0) { AutoFlush = autoFlush };
        }

        /// <summary>
        /// The managed path first closes the buffers, which pushes any unsent bytes and a zero
        /// length that the peer reads as end of stream. It then disposes the events, releases the
        /// pinned handle, and disposes the view and the mapping. Later calls return early.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                this.CloseBuffers();

                this.readBlocksPushed?.Dispose();
                this.readBlocksReleased?.Dispose();
                this.writeBlocksPushed?.Dispose();
                this.writeBlocksReleased?.Dispose();

                this.mmfView.SafeMemoryMappedViewHandle.DangerousRelease();
                this.mmfView.Dispose();
                this.mmf.Dispose();
            }

            this.IsDisposed = true;
        }

        /// <summary>
        /// Skips read padding up to the next multiple of size. If that reaches the end of the held
        /// block, the block is released: readPosition 5, size 8, readLength 8 gives position 8 and
        /// a release. With no block held (readLength -1), nothing is released.
        /// </summary>
        public void AlignReadBuffer(int size)
        {
            if (!TryAlignOffset(ref this.readPosition, size))
            {
                return;
            }

            if (this.readPosition >= this.readLength && this.readLength > 0)
            {
                this.ReleaseReadBlock();
            }
        }

        /// <summary>
        /// Moves writePosition up to a multiple of size without writing the skipped bytes, and
        /// pushes the block once it reaches blockSize: position 61, size 8, blockSize 64 gives 64,
        /// then a push.
        /// </summary>
        public void AlignWriteBuffer(int size)
        {
            if (!TryAlignOffset(ref this.writePosition, size))
            {
                return;
            }

            if (this.writePosition >= this.header.blockSize)
            {
                this.PushWriteBlock();
            }
        }

        /// <summary>
        /// The event is set even when PushWriteBlock returned without pushing because the block was
        /// empty.
        /// </summary>
        public override void Flush()
        {
            this.PushWriteBlock();

            // Notify the block is pushed in any buffering cases.
            this.writeBlocksPushed.Set();
        }

        /// <summary>
        /// Reads the shared session counter and adds one. The client passes this value to
        /// ClientHandshake, and HandshakeCore fails unless the host sends the same id.
        /// </summary>
        public int GetNextSessionId() => this.UnsafePullSession() + 1;

        public void ClientHandshake(int sessionId) => this.HandshakeCore(sessionId, handshake: HandshakeClient, expectedHandshake: HandshakeHost);

        /// <summary>
        /// The host advances the shared session counter and sends the result, so the id matches
        /// only if the client read the counter before this increment.
        /// </summary>
        public void ServerHandshake()
        {
            var sessionId = this.UnsafeIncrementSession();
            this.HandshakeCore(sessionId, handshake: HandshakeHost, expectedHandshake: HandshakeClient);
        }

        /// <summary>
        /// Sends one 8-byte block holding this side's tag and the session id, then waits up to
        /// HandshakeTimeoutInMs for the peer's block. A timeout, an end of stream, a wrong tag or a
        /// wrong id each close the buffers before throwing.
        /// </summary>
        public void HandshakeCore(int sessionId, uint handshake, uint expectedHandshake)
        {
            // We need to synchronize read and write buffers during handshake.

            this.UnsafeWriteHandshakeAndPush(handshake, sessionId);

            // TryAcquireReadBlock also sets isEndOfStream on a timeout, so its return value is
            // checked first to tell a timeout from a closed pipe.
            if (!this.TryAcquireReadBlock(HandshakeTimeoutInMs, out var zero))
            {
                this.CloseBuffers();
                throw Exceptions.PipeTimeout("Handshake failed because timeout expired before any data was received.");
            }
            else if (zero)
            {
                this.CloseBuffers();
                throw Exceptions.BrokenPipe("Handshake failed because the pipe has been closed.");
            }

            this.UnsafeReadHandshakeAndRelease(out var readHandshake, out var receivedSessionId);

            if (readHandshake != expectedHandshake)
            {
                this.CloseBuffers();
                throw Exceptions.BrokenPipe($"Handshake failed because the received data was bad.");
            }
            else if (receivedSessionId != sessionId)
            {
                this.CloseBuffers();
                throw Exceptions.BrokenPipe($"Handshake failed because the received session id was invalid (Expected = {sessionId}, Actual = {receivedSessionId}).");
            }
        }

        /// <summary>
        /// Acquires a block when the current one is used up, waiting without limit, and returns -1
        /// on a zero-length block. The block is released as soon as its last byte is read, so the
        /// writer can reuse the slot.
        /// </summary>
        public override int ReadByte()
        {
            this.EnsureNotDisposed();
            if (this.readPosition >= this.readLength)
            {
                this.AcquireReadBlock(out var isEndOfStream);
                if (isEndOfStream)
                {
                    return -1;
                }
            }

            var value = this.ReadByteCore((int)this.readBlockIndex, this.readPosition);
            this.readPosition++;
            if (this.readPosition == this.readLength)
            {
                this.ReleaseReadBlock();
            }
            return value;
        }

        /// <summary>
        /// Copies at most the rest of the current block and never crosses blocks, so callers must
        /// loop for larger reads. With 100 bytes left and a 40-byte buffer it returns 40 and keeps
        /// the block; the next call returns 60 and releases it.
        /// </summary>
        public int Read(Span<byte> buffer)
        {
            this.EnsureNotDisposed();
            if (this.readPosition >= this.readLength)
            {
                this.AcquireReadBlock(out var isEndOfStream);
                if (isEndOfStream)
                {
                    return 0;
                }
            }

            var src = this.GetRemainingReadBlock();

            if (src.Length > buffer.Length)
            {
                src = src.Slice(0, buffer.Length);
            }

            src.CopyTo(buffer);
            this.readPosition += src.Length;
            if (this.readPosition == this.readLength)
            {
                this.ReleaseReadBlock();
            }
            return src.Length;
        }

        public override int Read(byte[] buffer, int offset, int count) => this.Read(new Span<byte>(buffer, offset, count));

        /// <summary>
        /// Writes straight into the shared block. With AutoFlush on, each byte is pushed as its own
        /// one-byte block.
        /// </summary>
        public override void WriteByte(byte value)
        {
            this.EnsureNotDisposed();
            this.WriteByteCore((int)this.writeBlockIndex, this.writePosition, value);
            this.writePosition++;
            if (this.AutoFlush || this.writePosition == this.header.blockSize)
            {
                this.PushWriteBlock();
            }
        }

        /// <summary>
        /// Fills the current block, pushes it when full, then continues in the next block. With
        /// blockSize 64, writePosition 60 and 10 bytes, it copies 4, pushes, then copies 6, leaving
        /// writePosition at 6.
        /// </summary>
        public void Write(ReadOnlySpan<byte> buffer)
        {
            this.EnsureNotDisposed();
            var count = 0;

            while (buffer.Length > count)
            {
                var dst = this.GetRemainingWriteBlock();
                var copyLen = Math.Min(buffer.Length - count, dst.Length);
                buffer.Slice(count, copyLen).CopyTo(dst);
                this.writePosition += copyLen;
                count = count + copyLen;
                if (this.AutoFlush || this.writePosition == this.header.blockSize)
                {
                    this.PushWriteBlock();
                }
            }
        }

        public override void Write(byte[] buffer, int offset, int count) => this.Write(new ReadOnlySpan<byte>(buffer, offset, count));

        /// <summary>
        /// Rejects a header whose regions would fall outside the view. Sizes are computed as long
        /// so blockSize * blockCount cannot overflow, and a block must hold at least the 8-byte
        /// handshake.
        /// </summary>
        private bool HeaderFitsView()
        {
            // Capped at int.MaxValue because every header offset is an int.
            var capacity = Math.Min(this.mmfView.Capacity, int.MaxValue);
            var blockSize = this.header.blockSize;
            var blockCount = this.header.blockCount;

            if (blockSize < 2 * sizeof(int) || blockCount <= 0)
            {
                return false;
            }

            var blocksLength = (long)blockSize * blockCount;
            var lengthsLength = (long)blockCount * sizeof(int);

            return RegionFits(this.header.sessionOffset, sizeof(int), capacity)
                && RegionFits(this.header.statusOffsetA, sizeof(int), capacity)
                && RegionFits(this.header.statusOffsetB, sizeof(int), capacity)
                && RegionFits(this.header.blockLengthsOffsetA, lengthsLength, capacity)
                && RegionFits(this.header.blockLengthsOffsetB, lengthsLength, capacity)
                && RegionFits(this.header.blocksOffsetA, blocksLength, capacity)
                && RegionFits(this.header.blocksOffsetB, blocksLength, capacity);
        }

        /// <summary>
        /// offset + length is computed as long, so a large int offset cannot wrap into range.
        /// </summary>
        private static bool RegionFits(int offset, long length, long capacity) => offset >= 0 && offset + length <= capacity;

        /// <returns>true if an alignment occurs</returns>
        private static bool TryAlignOffset(ref int offset, int size)
        {
            // Rounds up to a multiple of size: offset 13, size 8 gives 8 * ((13 + 7) / 8) = 16 and
            // returns true; offset 16 stays 16 and returns false.
            var oldOffset = offset;
            offset = size * ((offset + size - 1) / size);
            return offset != oldOffset;
        }

        private unsafe byte ReadByteCore(int blockIndex, int position)
        {
            // One unsigned comparison rejects both a negative position and one at or past
            // blockSize; the limit of a read comes from a length the peer wrote into shared
            // memory.
            if ((uint)position >= (uint)this.header.blockSize)
            {
                throw Exceptions.CorruptedInternalState("The block length exceeds the block size.");
            }

            var mmfStart = (byte*)this.mmfPointer;
            var startPointer = mmfStart + this.readBlocksOffset + (blockIndex * this.header.blockSize);
            return startPointer[position];
        }

        /// <summary>
        /// Unlike ReadByteCore this has no bounds check; WriteByte pushes the block, which resets
        /// writePosition to 0, once it reaches blockSize.
        /// </summary>
        private unsafe void WriteByteCore(int blockIndex, int position, byte value)
        {
            var mmfStart = (byte*)this.mmfPointer;
            var startPointer = mmfStart + this.writeBlocksOffset + (blockIndex * this.header.blockSize);
            startPointer[position] = value;
        }

        /// <summary>
        /// A span over the whole current read block, pointing straight into the mapping.
        /// </summary>
        private unsafe ReadOnlySpan<byte> GetCurrentReadBlock()
        {
            var start = IntPtr.Add(this.mmfPointer, this.readBlocksOffset + ((int)this.readBlockIndex * this.header.blockSize));
            return new ReadOnlySpan<byte>(start.ToPointer(), this.header.blockSize);
        }

        private unsafe Span<byte> GetCurrentWriteBlock()
        {
            var start = IntPtr.Add(this.mmfPointer, this.writeBlocksOffset + ((int)this.writeBlockIndex * this.header.blockSize));
            return new Span<byte>(start.ToPointer(), this.header.blockSize);
        }

        /// <summary>
        /// Covers readPosition up to readLength. Slice throws if readLength exceeds blockSize,
        /// because the full-block span limits it.
        /// </summary>
        private ReadOnlySpan<byte> GetRemainingReadBlock()
        {
            return this.GetCurrentReadBlock().Slice(this.readPosition, this.readLength - this.readPosition);
        }

        /// <summary>
        /// The free space from writePosition to the end of the block.
        /// </summary>
        private Span<byte> GetRemainingWriteBlock()
        {
            return this.GetCurrentWriteBlock().Slice(this.writePosition);
        }

        /// <summary>
        /// Reads the tag and the id from the first 8 bytes of block 0 of the read region, whatever
        /// readBlockIndex is, so the handshake must be the first block after a reset.
        /// </summary>
        private unsafe void UnsafeReadHandshakeAndRelease(out uint handshake, out int sessionId)
        {
            var mmfStart = (byte*)this.mmfPointer;
            var startPointer = (int*)(mmfStart + this.readBlocksOffset);
            const int RequiredSize = 2 * sizeof(int);
            handshake = unchecked((uint)startPointer[0]);
            sessionId = startPointer[1];

            // The block must hold exactly 8 bytes: readPosition 0 + 8 must equal readLength, and
            // any other length is rejected.
            this.readPosition += RequiredSize;
            if (this.readPosition != this.readLength)
            {
                throw Exceptions.BrokenPipe($"Handshake failed because received {this.readLength} bytes while expected {RequiredSize} bytes.");
            }
            this.ReleaseReadBlock();
        }

        /// <summary>
        /// Writes into block 0 of the write region, whatever writeBlockIndex is, then adds 8 to
        /// writePosition and lets Flush push it. This assumes the write cursor was rewound to block
        /// 0, position 0.
        /// </summary>
        private unsafe void UnsafeWriteHandshakeAndPush(uint handshake, int sessionId)
        {
            var mmfStart = (byte*)this.mmfPointer;
            var startPointer = (int*)(mmfStart + this.writeBlocksOffset);

            startPointer[0] = unchecked((int)handshake);
            startPointer[1] = sessionId;

            this.writePosition += 2 * sizeof(int);
            this.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw Exceptions.SeekingIsNotSupported();

        public override void SetLength(long value) => throw Exceptions.SeekingIsNotSupported();

        /// <summary>
        /// Rounds up to a multiple of 8 with a mask: 13 gives (12 &amp; ~7) + 8 = 16, 16 gives (15
        /// &amp; ~7) + 8 = 16, and 0 gives (-1 &amp; ~7) + 8 = 0.
        /// </summary>
        internal static void AlignOffset8(ref int offset) => offset = ((offset - 1) & ~0b111) + 8;

        /// <summary>
        /// onDispose is only used on the host path.
        /// </summary>
        internal void Reset(bool onDispose = false)
        {
            if (this.IsHost)
            {
                this.ResetHost(onDispose);
            }
            else
            {
                this.ResetClient();
            }
        }

        internal void TestClearSharedState() => this.ClearSharedState();

        /// <summary>
        /// Each table entry serves repeatCount rounds, and an index past the end, or one made
        /// negative by overflow, uses the last entry. With repeatCount 10, round 25 gives index 2
        /// (1 ms) and round 200 gives 144 ms.
        /// </summary>
        private static int GetSleepTime(int round, int repeatCount = 1)
        {
            if (repeatCount < 1) { repeatCount = 1; }

            var index = round / repeatCount;
            if (index >= SleepTimesInMilliseconds.Length || index < 0) { index = SleepTimesInMilliseconds.Length - 1; }
            return SleepTimesInMilliseconds[index];
        }

        /// <summary>
        /// Closes both directions and rewinds the local cursors to block 0 so the next handshake
        /// lands in block 0. The shared lengths are not cleared on this path.
        /// </summary>
        private void ResetClient()
        {
            if (this.IsHost)
            {
                throw Exceptions.CorruptedInternalState("Only client is allowed to enter.");
            }

            this.EnsureNotDisposed();

            this.CloseBuffers();

            this.readBlockIndex = BlockIndex.Zero;
            this.writeBlockIndex = BlockIndex.Zero;
            this.readPosition = 0;
            this.writePosition = 0;
            this.readLength = -1;
        }

        /// <summary>
        /// After closing, spins with no timeout until the write direction reports closed, then
        /// rewinds the cursors and clears the shared state. With onDispose, both the wait and the
        /// clearing are skipped.
        /// </summary>
        private void ResetHost(bool onDispose)
        {
            if (!this.IsHost)
            {
                throw Exceptions.CorruptedInternalState("Only host is allowed to enter.");
            }

            this.EnsureNotDisposed();

            this.CloseBuffers();

            if (onDispose)
            {
                return;
            }

            this.WaitUntilWriteBufferIsClosed();

            this.readBlockIndex = BlockIndex.Zero;
            this.writeBlockIndex = BlockIndex.Zero;
            this.readPosition = 0;
            this.writePosition = 0;
            this.readLength = -1;

            this.ClearSharedState();
        }

        /// <summary>
        /// Fills the length slots with 0xFE bytes, which makes every int slot negative, the value
        /// the read path treats as "nothing pushed".
        /// </summary>
        private void ClearSharedState()
        {
            this.UnsafeClearBufferStatuses();
            this.UnsafeClearReadBlockLengths();
            this.UnsafeClearWriteBlockLengths();
            this.UnsafeClearHandshakeBlocks();
        }

        /// <summary>
        /// Pushes pending data unless the write side is already closed; noThrow stops that push
        /// from throwing on a closed pipe. Then a zero length goes into the current write slot,
        /// which the peer's reader takes as end of stream, and the read side is marked closed.
        /// </summary>
        private void CloseBuffers()
        {
            if (!this.UnsafeIsWriteBufferClosed())
            {
                this.PushWriteBlock(noThrow: true);
            }

            this.UnsafePushWriteBlockLength(0);
            this.UnsafeCloseReadBuffer();
        }

        /// <summary>
        /// Spins with no timeout; the barrier makes each pass read the status from shared memory
        /// again.
        /// </summary>
        private void WaitUntilWriteBufferIsClosed()
        {
            while (!this.UnsafeIsWriteBufferClosed())
            {
                Thread.Yield();
                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// Wraps around the ring: with 4 blocks, index 3 becomes 0.
        /// </summary>
        private BlockIndex Next(BlockIndex index) => new BlockIndex((index.Value + 1) % this.header.blockCount);

        private void Next(ref BlockIndex index) => index = this.Next(index);

        /// <summary>
        /// A timeout of -1 waits without limit.
        /// </summary>
        private void AcquireReadBlock(out bool isEndOfStream) => this.TryAcquireReadBlock(-1, out isEndOfStream);

        /// <summary>
        /// Waits for the next block in stages: keep a block that is still partly unread, read the
        /// slot, pull it, signal the writer, poll 1000 times with yields, then wait on the event
        /// with growing sleeps. It returns false, with isEndOfStream true, only when the timeout
        /// expires.
        /// </summary>
        private bool TryAcquireReadBlock(int timeoutInMs, out bool isEndOfStream)
        {
            if (this.readPosition < this.readLength)
            {
                isEndOfStream = false;
                return true;
            }

            this.readLength = this.UnsafeGetReadBlockLength();
            if (this.readLength >= 0)
            {
                isEndOfStream = this.readLength == 0;
                return true;
            }

            this.readLength = this.UnsafePullReadBlockLength();
            if (this.readLength >= 0)
            {
                isEndOfStream = this.readLength == 0;
                return true;
            }

            // Wakes a writer that may be waiting for a free slot before this side starts to poll.
            this.readBlocksReleased.Set();

            for (var i = 0; i < 1000; i++)
            {
                Thread.Yield();
                this.readLength = this.UnsafePullReadBlockLength();
                if (this.readLength >= 0)
                {
                    isEndOfStream = this.readLength == 0;
                    return true;
                }
            }

            var isInfinite = timeoutInMs < 0;
            // The deadline is in UTC ticks and is checked before each wait, so the real wait can
            // exceed the timeout by up to one sleep.
            var timeoutTick = isInfinite ? long.MaxValue : DateTime.UtcNow.Ticks + (TimeSpan.TicksPerMillisecond * timeoutInMs);

            for (var i = 0; ; i++)
            {
                if (!isInfinite)
                {
                    if (DateTime.UtcNow.Ticks > timeoutTick)
                    {
                        isEndOfStream = true;
                        return false;
                    }
                }

                // With repeatCount 10, the wait is 0 ms for rounds 0 to 9, 1 ms for rounds 10 to
                // 29, and rises to 144 ms from round 120 on.
                var sleepTime = GetSleepTime(i, 10);

                // The length is polled again after every wait, whether the event fired or the wait
                // timed out.
                this.readBlocksPushed.WaitOne(sleepTime);

                this.readLength = this.UnsafePullReadBlockLength();
                if (this.readLength >= 0)
                {
                    break;
                }
            }

            isEndOfStream = this.readLength == 0;
            return true;
        }

        /// <summary>
        /// Frees the slot so the peer's PushWriteBlock can reuse it, then moves to the next block
        /// and drops the held block. force skips the check that every byte was read.
        /// </summary>
        private void ReleaseReadBlock(bool force = false)
        {
            if (!force && this.readPosition < this.readLength)
            {
                throw Exceptions.CorruptedInternalState("The released block is not empty.");
            }

            this.UnsafeResetReadBlockLength();
            this.Next(ref this.readBlockIndex);
            this.readPosition = 0;
            this.readLength = -1;

            // Signals only every releaseNotificationThreshold blocks; a writer waiting on a full
            // ring also polls the slot itself.
            if (((int)this.readBlockIndex % this.releaseNotificationThreshold) == 0)
            {
                this.readBlocksReleased.Set();
            }
        }

        /// <summary>
        /// Publishes writePosition as the current slot's length, then makes sure the next slot is
        /// free before moving to it. An empty block is not pushed.
        /// </summary>
        private void PushWriteBlock(bool noThrow = false)
        {
            if (this.writePosition == 0)
            {
                return;
            }

            this.UnsafePushWriteBlockLength(this.writePosition);

            var nextIndex = this.Next(this.writeBlockIndex);

            var length = this.UnsafeGetWriteBlockLength(nextIndex);
            // A positive length means the reader has not yet released the next slot, so the writer
            // loops until it does or until the write side closes.
            if (length > 0)
            {
                length = this.UnsafePullWriteBlockLength(nextIndex);

                // Wait until the block has been released.
                var count = 0;

                while (length > 0)
                {
                    if (this.UnsafeIsWriteBufferClosed())
                    {
                        if (noThrow)
                        {
                            return;
                        }

                        throw Exceptions.BrokenPipe("The pipe has been disconnected.");
                    }

                    Thread.Yield();
                    // A zero-timeout wait that only clears a pending release signal, once every
                    // eight passes; the loop itself polls the length.
                    if (count++ % 8 == 0)
                    {
                        this.writeBlocksReleased.WaitOne(0);
                    }

                    // The length should decreases if the remote receives.
                    length = this.UnsafePullWriteBlockLength(nextIndex);
                }
            }

            // A zero in the next slot would be an unread end-of-stream marker, which this method
            // treats as an impossible state.
            if (length == 0)
            {
                throw Exceptions.CorruptedInternalState("PushWriteBlock: length == 0");
            }

            this.Next(ref this.writeBlockIndex);
            this.writePosition = 0;
        }

        private void EnsureNotDisposed()
        {
            if (this.IsDisposed)
            {
                throw Exceptions.ObjectDisposed(this);
            }
        }

        /// <summary>
        /// A plain read of the current slot; TryAcquireReadBlock falls back to
        /// UnsafePullReadBlockLength when this returns a negative value.
        /// </summary>
        private unsafe int UnsafeGetReadBlockLength()
        {
            var mmfStart = (byte*)this.mmfPointer;
            var lengths = (int*)(mmfStart + this.readBlockLengthsOffset);
            return lengths[(int)this.readBlockIndex];
        }

        private unsafe int UnsafeGetWriteBlockLength(BlockIndex index)
        {
            var mmfStart = (byte*)this.mmfPointer;
            var lengths = (int*)(mmfStart + this.writeBlockLengthsOffset);
            return lengths[(int)index];
        }

        /// <summary>
        /// Writes blockCount * 4 bytes of 0xFE, so every length slot reads as negative.
        /// </summary>
        private unsafe void UnsafeClearReadBlockLengths()
        {
            var mmfStart = (byte*)this.mmfPointer;
            this.UnsafeFill(mmfStart + this.readBlockLengthsOffset, 0xFE, (uint)(this.header.blockCount * sizeof(int)));
        }

        private unsafe void UnsafeClearWriteBlockLengths()
        {
            var mmfStart = (byte*)this.mmfPointer;
            this.UnsafeFill(mmfStart + this.writeBlockLengthsOffset, 0xFE, (uint)(this.header.blockCount * sizeof(int)));
        }

        /// <summary>
        /// Changes only the low 16 bits of the first int of block 0 in both regions and keeps the
        /// upper 16 bits, so the tag stored there no longer keeps its earlier value.
        /// </summary>
        private unsafe void UnsafeClearHandshakeBlocks()
        {
            var mmfStart = (byte*)this.mmfPointer;
            var readPointer = (int*)(mmfStart + this.readBlocksOffset);
            var writePointer = (int*)(mmfStart + this.writeBlocksOffset);
            *readPointer = (*readPointer & ~0xFFFF) | 0xADBA;
            *writePointer = (*writePointer & ~0xFFFF) | 0xADBA;
        }

        /// <summary>
        /// For 16 or more bytes, writes 8 bytes one at a time, copies that 8-byte pattern as longs,
        /// then writes the rest one byte at a time. Length 20 gives 8 bytes, one long (12 left,
        /// then 4), then 4 bytes.
        /// </summary>
        private unsafe void UnsafeFill(byte* startAddress, byte value, uint length)
        {
            var pointer = startAddress;

            if (length >= 16)
            {
                for (var i = 0; i < 8; i++)
                {
                    *pointer++ = value;
                }

                length -= 8;

                var source = (long*)startAddress;
                var destination = (long*)pointer;
                for (; length >= 8; length -= 8)
                {
                    *destination++ = *source;
                }

                pointer = (byte*)destination;
            }

            while (length > 0)
            {
                *pointer++ = value;
                length--;
            }
        }

        /// <summary>
        /// The longest HandshakeCore waits for the peer's handshake block.
        /// </summary>
        private static readonly int HandshakeTimeoutInMs = 2000;

        /// <summary>
        /// Backoff table that GetSleepTime indexes.
        /// </summary>
        private static readonly int[] SleepTimesInMilliseconds = new int[] { 0, 1, 1, 2, 3, 5, 8, 13, 21, 34, 55, 89, 144 };

        /// <summary>
        /// Wraps a block number. The implicit conversion to int lets it serve as an index, while
        /// the conversion back from int must be written out.
        /// </summary>
        internal readonly struct BlockIndex : IEquatable<BlockIndex>
        {
            public readonly int Value;

            public BlockIndex(int value) => this.Value = value;

            public static BlockIndex Zero => new BlockIndex(0);

            public static implicit operator int(BlockIndex index) => index.Value;

            public static explicit operator BlockIndex(int value) => new BlockIndex(value);

            public bool Equals(BlockIndex other) => this.Value == other.Value;

            public override bool Equals(object obj)
            {
                return obj is BlockIndex other ? this.Equals(other) : false;
            }

            public override int GetHashCode() => this.Value.GetHashCode();

            public override string ToString() => this.Value.ToString();
        }

        /// <summary>
        /// Struct copied as-is into the first HeaderSize bytes of the mapping; HeaderSize is its
        /// marshalled size, and the client reads it back with the same layout.
        /// </summary>
        internal readonly struct Header
        {
            public Header(int requestedBlockSize, int blockCount)
            {
                if (requestedBlockSize <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(requestedBlockSize), $"Block size must be a positive number (blockSize = {requestedBlockSize}).");
                }

                if (blockCount <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(blockCount), $"Block count must be a positive number (blockCount = {blockCount}).");
                }

                this.magicNumber = BrimetoPipeMagicNumber;
                this.version = 0;

                // Note that this implementation heavily assumes that block size is always multiple of the size of cache line.

                this.blockSize = CacheLineMemory.GetAlignedOffset(requestedBlockSize);
                this.blockCount = blockCount;

                var blockTotalSize = this.blockSize * this.blockCount;
                // Offsets are handed out in reservation order: session, status A, status B,
                // lengths A, blocks A, lengths B, blocks B. totalSize is the resulting length.
                var memory = new CacheLineMemory(HeaderSize);

                memory.Reserve<int>(out this.sessionOffset, out _);
                memory.Reserve<int>(out this.statusOffsetA, out _);
                memory.Reserve<int>(out this.statusOffsetB, out _);
                memory.Reserve<int>(this.blockCount, out this.blockLengthsOffsetA, out _);
                memory.Reserve<byte>(blockTotalSize, out this.blocksOffsetA, out _);
                memory.Reserve<int>(this.blockCount, out this.blockLengthsOffsetB, out _);
                memory.Reserve<byte>(blockTotalSize, out this.blocksOffsetB, out _);

                this.totalSize = memory.Length;
                this.reserved0 = 0;
                this.reserved1 = 0;
            }

            /// <summary>
            /// Checks only the magic number; version is not compared.
            /// </summary>
            public void EnsureValid()
            {
                if (this.magicNumber != BrimetoPipeMagicNumber)
                {
                    throw Exceptions.CorruptedInternalState($"Broken header (0x{this.magicNumber:x8}).");
                }
            }

            public static readonly long BrimetoPipeMagicNumber = 0x45504950424d5254L;
            public static readonly int HeaderSize = Marshal.SizeOf<Header>();

            public readonly long magicNumber;
            public readonly int version;
            public readonly int totalSize;
            public readonly int blockSize;
            public readonly int blockCount;

            public readonly int blocksOffsetA;
            public readonly int blocksOffsetB;
            public readonly int blockLengthsOffsetA;
            public readonly int blockLengthsOffsetB;

            public readonly int statusOffsetA;
            public readonly int statusOffsetB;
            public readonly int sessionOffset;

            public readonly int reserved0;
            public readonly long reserved1;
        }

        /// <summary>
        /// Builds the exceptions and their message prefixes. PipeTimeout uses the "Broken pipe"
        /// prefix but the timeout exception type.
        /// </summary>
        private static class Exceptions
        {
            public static RemotingIOException BrokenPipe(string message)
                => new RemotingIOException($"Broken pipe: {message}");

            public static RemotingException CorruptedInternalState(string message)
                => new RemotingException($"The internal state of the pipe has been corrupted: {message}");

            /// <summary>
            /// Adds the pipe name to the message when the argument is an MmfPipeStream.
            /// </summary>
            public static ObjectDisposedException ObjectDisposed<T>(T @this)
                => @this is MmfPipeStream instance
                    ? new ObjectDisposedException(typeof(T).FullName + ": '" + instance.Name + "'")
                    : new ObjectDisposedException(typeof(T).FullName);

            public static RemotingTimeoutException PipeTimeout(string message)
                => new RemotingTimeoutException($"Broken pipe: {message}");

            public static NotSupportedException SeekingIsNotSupported()
                => new NotSupportedException("The stream does not support seeking.");
        }
    }
}
