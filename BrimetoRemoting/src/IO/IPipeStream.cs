using System;
using System.IO;

namespace Brimeto.Remoting.IO
{
	/// <summary>
	/// One end of a two-way pipe: what is written reaches the other end once flushed, in order.
	/// </summary>
	internal interface IPipeStream
	{
		void Flush();

		Stream AsStream();

		void Write(ReadOnlySpan<byte> buffer);

		/// <summary>
		/// Reads until the buffer is full; fails when the other end has closed the stream first.
		/// </summary>
		void ReadFully(Span<byte> buffer);

		/// <summary>
		/// Skips to the next multiple of size, as the writer's AlignWriteBuffer did.
		/// </summary>
		void AlignReadBuffer(int size);

		void AlignWriteBuffer(int size);
	}
}
