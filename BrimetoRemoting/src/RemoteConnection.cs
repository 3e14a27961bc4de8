/*
 * Reads and writes a remoting wire format over one pipe stream. Values are written after an
 * alignment call on the stream, either as raw bytes (unmanaged values, arrays, strings) or through
 * SimpleBinarySerializer (objects, exceptions). Strings and arrays carry an int length header in
 * which -1 means null and 0 means empty. DeserializeAny reads a FormatSpecifier first and picks
 * the matching reader. Reader and writer must make the same sequence of calls, alignment included,
 * or the two ends lose their place in the stream.
 */
using System;
using System.Buffers;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Tekla.Technology.Serialization;
using Tekla.Technology.Serialization.IO;
using Brimeto.Remoting.IO;

namespace Brimeto.Remoting
{
	internal sealed class RemoteConnection : IRemoteConnection
	{
		/// <summary>
		/// Upper bound for alignment: a type wider than a long is still aligned to 8 bytes.
		/// </summary>
		private const int DefaultAlignmentSize = sizeof(long);

		public RemoteConnection(
			IPipeStream pipeStream,
			IDisposable disposableStreamOwner = null,
			IMarshalByRefObjectFormatter marshalByRefObjectFormatter = null)
		{
			PipeStream = pipeStream;
			DisposableStreamOwner = disposableStreamOwner;
			_marshalByRefObjectFormatter = marshalByRefObjectFormatter;
		}

		private IPipeStream PipeStream { get; }
		private IDisposable DisposableStreamOwner { get; }

		private SimpleBinarySerializerConfig? _config;

		private SimpleBinarySerializerConfig Config
		{
			get
			{
				if (!_config.HasValue)
				{
					// Built on first use and then reused; LeaveStreamOpen is set because every
					// object call shares this same pipe stream.
					_config = new SimpleBinarySerializerConfig
					{
						LeaveStreamOpen = true,
						MarshalByRefObjectFormatter = _marshalByRefObjectFormatter,
					};
				}

				return _config.Value;
			}
		}

		private IMarshalByRefObjectFormatter _marshalByRefObjectFormatter;

		/// <summary>
		/// Only the owner passed to the constructor is disposed; without one, this does nothing.
		/// </summary>
		public void Dispose()
		{
			DisposableStreamOwner?.Dispose();
		}

		/// <summary>
		/// Reads a T and throws RemotingException if it differs from expectedValue, compared
		/// through object Equals on the boxed values.
		/// </summary>
		public void DeserializeSpecialExpected<T>(T expectedValue)
			where T : unmanaged
		{
			DeserializeUnmanaged(out T actualValue);

			if (!Equals(expectedValue, actualValue))
			{
				throw new RemotingException(string.Format(
					"Expected value {0} but got {1}.",
					expectedValue,
					actualValue));
			}
		}

		public void Flush()
		{
			PipeStream.Flush();
		}

		public void DeserializeControlData<T>(out T value)
			where T : unmanaged
		{
			AlignReadBuffer<T>();
			DeserializeUnmanagedCore(out value);
		}

		public void SerializeControlData<T>(in T value)
			where T : unmanaged
		{
			AlignWriteBuffer<T>();
			SerializeUnmanagedCore(value);
		}

		public void DeserializeControlData(out string value)
		{
			DeserializeString(out value);
		}

		public void SerializeControlData(string value)
		{
			SerializeString(value);
		}

		public void DeserializeControlDataExpected(FormatSpecifier expectedFormat)
		{
			DeserializeControlData(out FormatSpecifier actualFormat);

			if (expectedFormat != actualFormat)
			{
				throw new RemotingException(string.Format(
					"Expected value {0} but got {1}.",
					expectedFormat,
					actualFormat));
			}
		}

		/// <summary>
		/// The stream names the encoding. Object goes through the serializer and Unmanaged is raw
		/// bytes; any other specifier, e.g. String, throws NotSupportedException.
		/// </summary>
		public void DeserializeAny<T>(out T value)
			where T : unmanaged
		{
			DeserializeControlData(out FormatSpecifier format);

			switch (format)
			{
				case FormatSpecifier.Object:
					DeserializeObject(out value);
					break;

				case FormatSpecifier.Unmanaged:
					DeserializeUnmanaged(out value);
					break;

				default:
					throw new NotSupportedException(string.Format(
						"Unsupported format specifier {0} when deserializing type {1}.",
						format,
						typeof(T).FullName));
			}
		}

		/// <summary>
		/// Array form: only Object or UnmanagedArray is accepted.
		/// </summary>
		public void DeserializeAny<T>(out T[] array)
			where T : unmanaged
		{
			DeserializeControlData(out FormatSpecifier format);

			switch (format)
			{
				case FormatSpecifier.Object:
					DeserializeObject(out array);
					break;

				case FormatSpecifier.UnmanagedArray:
					DeserializeUnmanaged(out array);
					break;

				default:
					throw new NotSupportedException(string.Format(
						"Unsupported format specifier {0} when deserializing type {1}.",
						format,
						typeof(T).FullName));
			}
		}

		/// <summary>
		/// overloadSelector is never read; it only gives this overload a signature distinct from
		/// the unmanaged one. Exception, String and StringArray results are cast to T through
		/// object, so a mismatched T throws InvalidCastException.
		/// </summary>
		public void DeserializeAny<T>(out T value, object overloadSelector)
		{
			DeserializeControlData(out FormatSpecifier format);

			switch (format)
			{
				case FormatSpecifier.Exception:
					DeserializeException(out Exception exception);
					value = (T)(object)exception;
					break;

				case FormatSpecifier.Object:
					DeserializeObject(out value);
					break;

				case FormatSpecifier.String:
					DeserializeString(out string stringValue);
					value = (T)(object)stringValue;
					break;

				case FormatSpecifier.StringArray:
					DeserializeStringArray(out string[] stringValues);
					value = (T)(object)stringValues;
					break;

				default:
					throw new NotSupportedException(string.Format(
						"Unsupported format specifier {0} when deserializing type {1}.",
						format,
						typeof(T).FullName));
			}
		}

		/// <summary>
		/// A bool flag precedes the object; false leaves exception null and reads nothing more.
		/// </summary>
		public void DeserializeException(out Exception exception)
		{
			exception = null;

			DeserializeUnmanaged(out bool isValueNonNull);

			if (isValueNonNull)
			{
				DeserializeObject(out exception);
			}
		}

		/// <summary>
		/// Writes the layout DeserializeException expects: true followed by the serialized
		/// exception, or only false for null.
		/// </summary>
		public void SerializeException(Exception exception)
		{
			if (exception != null)
			{
				bool isValueNonNull = true;
				SerializeUnmanaged(isValueNonNull);

				SerializeObject(exception);
			}
			else
			{
				bool isValueNonNull = false;
				SerializeUnmanaged(isValueNonNull);
			}
		}

		/// <summary>
		/// Objects are aligned to 8 bytes before the serializer reads from the stream view.
		/// </summary>
		public void DeserializeObject<T>(out T value)
		{
			AlignReadBuffer();

			value = SimpleBinarySerializer.Deserialize<T>(PipeStream.AsStream(), Config);
		}

		public void SerializeObject<T>(in T value)
		{
			AlignWriteBuffer();

			SimpleBinarySerializer.Serialize(PipeStream.AsStream(), value, Config);
		}

		/// <summary>
		/// Reads the int header: negative gives null, zero gives empty, otherwise that many UTF-16
		/// chars. They go into a pooled buffer that is returned even if the read throws.
		/// </summary>
		public void DeserializeString(out string value)
		{
			DeserializeUnmanaged(out int count);

			if (count < 0)
			{
				value = null;
				return;
			}

			if (count == 0)
			{
				value = string.Empty;
				return;
			}

			char[] buffer = ArrayPool<char>.Shared.Rent(count);
			try
			{
				DeserializeStringCore(out value, count, buffer);
			}
			finally
			{
				ArrayPool<char>.Shared.Return(buffer);
			}
		}

		/// <summary>
		/// Writes value.Length as an int, then the UTF-16 code units as bytes after 8-byte
		/// alignment, so "abc" gives header 3 and 6 bytes. Null writes -1, and empty writes 0 with
		/// no body.
		/// </summary>
		public void SerializeString(string value)
		{
			if (value is not null)
			{
				if (value.Length > 0)
				{
					int byteCount = value.Length;
					SerializeUnmanaged(byteCount);

					ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(value.AsSpan());

					AlignWriteBuffer();
					PipeStream.Write(bytes);
				}
				else
				{
					int empty = 0;
					SerializeUnmanaged(empty);
				}
			}
			else
			{
				int nullValue = -1;
				SerializeUnmanaged(nullValue);
			}
		}

		/// <summary>
		/// Layout: a count (-1 for null, 0 for empty), then the longest element length, then each
		/// element as a length header plus its chars. A longest length of -1 means every element is
		/// null, so the array of nulls is returned without reading elements.
		/// </summary>
		public void DeserializeStringArray(out string[] array)
		{
			DeserializeControlData(out int count);

			if (count < 0)
			{
				array = null;
				return;
			}

			if (count == 0)
			{
				array = Array.Empty<string>();
				return;
			}

			array = new string[count];

			DeserializeControlData(out int maxValueLength);

			if (maxValueLength < 0)
			{
				return;
			}

			// Maximum string length is sufficient for all string values.
			char[] buffer = ArrayPool<char>.Shared.Rent(maxValueLength);
			try
			{
				for (int i = 0; i < count; i++)
				{
					DeserializeArrayString(out array[i], buffer);
				}
			}
			finally
			{
				ArrayPool<char>.Shared.Return(buffer);
			}
		}

		/// <summary>
		/// Mirrors DeserializeStringArray: ["ab", null] is written as count 2, max 2, then 2 with
		/// four bytes, then -1.
		/// </summary>
		public void SerializeStringArray(string[] array)
		{
			int maxValueLength;

			if (array is not null)
			{
				int count = array.Length;
				SerializeControlData(count);

				if (array.Length == 0)
				{
					return;
				}

				maxValueLength = GetMaxStringLength(array);

				SerializeControlData(maxValueLength);

				if (maxValueLength < 0)
				{
					return;
				}

				for (int i = 0; i < array.Length; i++)
				{
					SerializeString(array[i]);
				}
			}
			else
			{
				int nullValue = -1;
				SerializeUnmanaged(nullValue);
			}
		}

		public void DeserializeUnmanaged<T>(out T value)
			where T : unmanaged
		{
			AlignReadBuffer<T>();
			DeserializeUnmanagedCore(out value);
		}

		public void SerializeUnmanaged<T>(in T value)
			where T : unmanaged
		{
			AlignWriteBuffer<T>();
			SerializeUnmanagedCore(value);
		}

		/// <summary>
		/// Reads an int count (negative gives null), then count elements as raw bytes after 8-byte
		/// alignment; zero gives an empty array and reads no bytes.
		/// </summary>
		public void DeserializeUnmanaged<T>(out T[] array)
			where T : unmanaged
		{
			DeserializeControlData(out int count);

			if (count < 0)
			{
				array = null;
				return;
			}

			array = new T[count];
			Span<byte> bytes = MemoryMarshal.AsBytes(array.AsSpan());

			AlignReadBuffer();
			PipeStream.ReadFully(bytes);
		}

		/// <summary>
		/// Writes the count, then the element bytes, so an int[] of 3 gives header 3 and 12 bytes;
		/// null writes only -1.
		/// </summary>
		public void SerializeUnmanaged<T>(T[] array)
			where T : unmanaged
		{
			// Header
			if (array is not null)
			{
				int count = array.Length;
				SerializeControlData(count);

				Span<byte> bytes = MemoryMarshal.AsBytes(array.AsSpan());

				AlignWriteBuffer();
				PipeStream.Write(bytes);
			}
			else
			{
				int nullValue = -1;
				SerializeControlData(nullValue);
			}
		}

		/// <summary>
		/// Null elements count as -1, so an array holding only nulls yields -1.
		/// </summary>
		private static int GetMaxStringLength(string[] array)
		{
			int maxValueLength = -1;

			for (int i = 0; i < array.Length; i++)
			{
				int length = array[i]?.Length ?? -1;

				if (length > maxValueLength)
				{
					maxValueLength = length;
				}
			}

			return maxValueLength;
		}

		private static unsafe int SizeOf<T>()
			where T : unmanaged
			=> sizeof(T);

		/// <summary>
		/// The alignment is the value size capped at 8: a short aligns to 2, an int to 4 and a
		/// 16-byte struct to 8.
		/// </summary>
		private void AlignReadBuffer<T>()
			where T : unmanaged
		{
			int size = Math.Min(SizeOf<T>(), DefaultAlignmentSize);

			AlignReadBuffer(size);
		}

		private void AlignWriteBuffer<T>()
			where T : unmanaged
		{
			int size = Math.Min(SizeOf<T>(), DefaultAlignmentSize);

			AlignWriteBuffer(size);
		}

		private void AlignReadBuffer(int size = DefaultAlignmentSize)
		{
			PipeStream.AlignReadBuffer(size);
		}

		private void AlignWriteBuffer(int size = DefaultAlignmentSize)
		{
			PipeStream.AlignWriteBuffer(size);
		}

		/// <summary>
		/// Reads 2 * length bytes into the start of the buffer, which may be longer than length
		/// because the pool can hand out larger arrays.
		/// </summary>
		private void DeserializeStringCore(out string value, int length, char[] buffer)
		{
			Span<byte> bytes = MemoryMarshal
				.AsBytes(buffer.AsSpan(0, length));

			AlignReadBuffer();
			PipeStream.ReadFully(bytes);

			value = new(buffer, 0, length);
		}

		/// <summary>
		/// Per-element reader for string arrays: same header rules as DeserializeString, but it
		/// reuses the caller's buffer sized to the longest element.
		/// </summary>
		private void DeserializeArrayString(out string value, char[] buffer)
		{
			DeserializeControlData(out int length);

			if (length < 0)
			{
				value = null;
				return;
			}

			if (length == 0)
			{
				value = string.Empty;
				return;
			}

			DeserializeStringCore(out value, length, buffer);
		}

		/// <summary>
		/// Pins value and reads sizeof(T) bytes straight into its memory, so both ends must share
		/// T's layout; the default assignment satisfies the out parameter before pinning.
		/// </summary>
		private unsafe void DeserializeUnmanagedCore<T>(out T value)
			where T : unmanaged
		{
			value = default;

			fixed (T* pointer = &value)
			{
				Span<byte> valuePtr = new(pointer, sizeof(T));
				PipeStream.ReadFully(valuePtr);
			}
		}

		/// <summary>
		/// Writes the bytes of value as they lie in memory, without conversion.
		/// </summary>
		private unsafe void SerializeUnmanagedCore<T>(in T value)
			where T : unmanaged
		{
			fixed (T* pointer = &value)
			{
				ReadOnlySpan<byte> valuePtr = new(pointer, sizeof(T));
				PipeStream.Write(valuePtr);
			}
		}

		/// <summary>
		/// Explicit interface members forward the interface's in-parameter methods to the public
		/// ones.
		/// </summary>
		void IRemoteConnection.SerializeControlData<T>(in T value) => SerializeControlData(value);
		void IRemoteConnection.SerializeObject<T>(in T value) => SerializeObject(value);
		void IRemoteConnection.SerializeUnmanaged<T>(in T value) => SerializeUnmanaged(value);
	}
}
