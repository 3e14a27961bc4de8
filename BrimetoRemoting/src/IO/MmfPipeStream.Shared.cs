/*
 * The part of MmfPipeStream that reads and writes the words shared with the peer: the session
 * counter, the two buffer statuses and the block length slots. Every access is volatile or
 * interlocked, because the peer changes them from another thread or process.
 */
using System;
using System.Threading;

namespace Brimeto.Remoting.IO
{
	internal sealed partial class MmfPipeStream
	{
		/// <summary>
		/// Reads whole blocks until the buffer is full; end of stream before that breaks the pipe.
		/// </summary>
		public void ReadFully(Span<byte> buffer)
		{
			while (buffer.Length > 0)
			{
				var count = this.Read(buffer);
				if (count == 0)
				{
					throw Exceptions.BrokenPipe("The pipe has been closed before all data was read.");
				}

				buffer = buffer.Slice(count);
			}
		}

		/// <summary>
		/// True once the peer has closed its end of the session.
		/// </summary>
		internal bool IsWriteBufferClosed => this.UnsafeIsWriteBufferClosed();

		private unsafe int* SharedInt(int offset) => (int*)((byte*)this.mmfPointer + offset);

		private unsafe int UnsafePullSession() => Volatile.Read(ref *this.SharedInt(this.sessionOffset));

		private unsafe int UnsafeIncrementSession() => Interlocked.Increment(ref *this.SharedInt(this.sessionOffset));

		private unsafe void UnsafeClearBufferStatuses()
		{
			Volatile.Write(ref *this.SharedInt(this.readStatusOffset), StatusBufferOpen);
			Volatile.Write(ref *this.SharedInt(this.writeStatusOffset), StatusBufferOpen);
		}

		private unsafe bool UnsafeAreBuffersOpen() =>
			Volatile.Read(ref *this.SharedInt(this.readStatusOffset)) == StatusBufferOpen
			&& Volatile.Read(ref *this.SharedInt(this.writeStatusOffset)) == StatusBufferOpen;

		/// <summary>
		/// The write status is the peer's read status, which the peer closes when it stops reading.
		/// </summary>
		private unsafe bool UnsafeIsWriteBufferClosed() => Volatile.Read(ref *this.SharedInt(this.writeStatusOffset)) == StatusBufferClosed;

		private unsafe void UnsafeCloseReadBuffer() => Volatile.Write(ref *this.SharedInt(this.readStatusOffset), StatusBufferClosed);

		/// <summary>
		/// Publishes the current write block, waking the reader every pushNotificationThreshold
		/// blocks and at end of stream (length 0).
		/// </summary>
		private unsafe void UnsafePushWriteBlockLength(int length)
		{
			Volatile.Write(ref this.SharedInt(this.writeBlockLengthsOffset)[(int)this.writeBlockIndex], length);

			if (length == 0 || ((int)this.writeBlockIndex % this.pushNotificationThreshold) == 0)
			{
				this.writeBlocksPushed.Set();
			}
		}

		private unsafe int UnsafePullReadBlockLength() => Volatile.Read(ref this.SharedInt(this.readBlockLengthsOffset)[(int)this.readBlockIndex]);

		/// <summary>
		/// Frees the current read slot with a negative length.
		/// </summary>
		private unsafe void UnsafeResetReadBlockLength() => Volatile.Write(ref this.SharedInt(this.readBlockLengthsOffset)[(int)this.readBlockIndex], -1);

		private unsafe int UnsafePullWriteBlockLength(BlockIndex index) => Volatile.Read(ref this.SharedInt(this.writeBlockLengthsOffset)[(int)index]);
	}
}
