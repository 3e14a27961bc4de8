/*
 * Lays out regions of a shared memory block one after another, each starting on a cache line, so
 * that words written by different sides never share a line.
 */
namespace Brimeto.Remoting.Memory
{
	internal sealed class CacheLineMemory
	{
		public const int CacheLineSize = 64;

		public CacheLineMemory(int startOffset)
		{
			Length = startOffset;
		}

		/// <summary>
		/// The end of the last region reserved, which is the size the whole block needs.
		/// </summary>
		public int Length { get; private set; }

		public static int GetAlignedOffset(int offset) => (offset + CacheLineSize - 1) & ~(CacheLineSize - 1);

		public void Reserve<T>(out int offset, out int size)
			where T : unmanaged
			=> Reserve<T>(1, out offset, out size);

		public unsafe void Reserve<T>(int count, out int offset, out int size)
			where T : unmanaged
		{
			offset = GetAlignedOffset(Length);
			size = checked(count * sizeof(T));
			Length = checked(offset + size);
		}
	}
}
