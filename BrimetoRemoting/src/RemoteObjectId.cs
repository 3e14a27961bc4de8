/*
 * Identifies a remote object by wrapping a RemotingGuid, from which equality, hashing and text all
 * come. The default value is Empty and Create makes a fresh one. Read and Write move the guid
 * through either the library's binary reader and writer or the System.IO ones.
 */
using System;
using System.Diagnostics;
using Tekla.Technology.Serialization.IO;

namespace Brimeto.Remoting
{
	[Serializable]
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public readonly struct RemoteObjectId : IEquatable<RemoteObjectId>
	{
		public static readonly RemoteObjectId Empty = default;

		private readonly RemotingGuid _guid;

		private RemoteObjectId(RemotingGuid guid)
		{
			_guid = guid;
		}

		/// <summary>
		/// True only for the default value, compared through RemotingGuid equality.
		/// </summary>
		public bool IsEmpty => Equals(Empty);

		private string DebuggerDisplay => _guid.ToString();

		public static bool operator ==(RemoteObjectId a, RemoteObjectId b) => a.Equals(b);

		public static bool operator !=(RemoteObjectId a, RemoteObjectId b) => !(a == b);

		public static RemoteObjectId Read(IBinaryReader reader) =>
			new(RemotingGuid.Read(reader));

		public static RemoteObjectId Read(System.IO.BinaryReader reader) =>
			new(RemotingGuid.Read(reader));

		public override string ToString() => _guid.ToString();

		public override int GetHashCode() => _guid.GetHashCode();

		public override bool Equals(object obj) => obj is RemoteObjectId other && Equals(other);

		public bool Equals(RemoteObjectId other) => _guid.Equals(other._guid);

		public void Write(IBinaryWriter writer) => _guid.Write(writer);

		public void Write(System.IO.BinaryWriter writer) => _guid.Write(writer);

		public static RemoteObjectId Create() => new(RemotingGuid.NewGuid());
	}
}
