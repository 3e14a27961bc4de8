/*
 * Wraps System.Guid so that it travels as exactly 16 raw bytes in Guid.ToByteArray order, through
 * either the library's IBinaryWriter and IBinaryReader or the framework's BinaryWriter and
 * BinaryReader; both ends must use this same layout. Equality, hashing and text come from the
 * wrapped Guid.
 */
using System;
using System.IO;
using Tekla.Technology.Serialization.IO;

namespace Brimeto.Remoting
{
	/// <summary>
	/// A 16-byte globally unique id that travels as raw control data.
	/// </summary>
	[Serializable]
	public readonly struct RemotingGuid : IEquatable<RemotingGuid>
	{
		private const int Size = 16;

		private readonly Guid _value;

		private RemotingGuid(Guid value)
		{
			_value = value;
		}

		public static RemotingGuid NewGuid() => new(Guid.NewGuid());

		public static RemotingGuid Read(IBinaryReader reader) => new(new Guid(reader.ReadBytes(Size)));

		/// <summary>
		/// At the end of the stream BinaryReader.ReadBytes returns fewer than 16 bytes, and the
		/// Guid constructor then throws ArgumentException.
		/// </summary>
		public static RemotingGuid Read(BinaryReader reader) => new(new Guid(reader.ReadBytes(Size)));

		public void Write(IBinaryWriter writer) => writer.Write(_value.ToByteArray());

		public void Write(BinaryWriter writer) => writer.Write(_value.ToByteArray());

		public bool Equals(RemotingGuid other) => _value.Equals(other._value);

		public override bool Equals(object obj) => obj is RemotingGuid other && Equals(other);

		public override int GetHashCode() => _value.GetHashCode();

		public override string ToString() => _value.ToString();
	}
}
