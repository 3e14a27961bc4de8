/*
 * Refers to one method of a remote object by object id and method token, and calls it through
 * InvokeMember requests on the channel. Invoke writes two serialized arguments in one step.
 * BeginInvocation and EndInvocation split the same exchange so a caller can write its own
 * arguments on the returned connection between them.
 */
using System;
using System.Diagnostics;
using Brimeto.Remoting.Channels;
using static Brimeto.Remoting.Channels.Messages;

namespace Brimeto.Remoting
{
	[Serializable]
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class RemotingEventDelegate : RemotingObjectReference, IEquatable<RemotingEventDelegate>
	{
		public RemotingEventDelegate(IClientChannel channel, RemoteObjectId objectId, int methodToken)
			: base(channel, objectId)
		{
			MethodToken = methodToken;
		}

		public RemotingEventDelegate(RemotingEventDelegate other)
			: this(other.Channel, other.ObjectId, other.MethodToken)
		{
		}

		public int MethodToken { get; }

		private string DebuggerDisplay => $"{nameof(RemotingEventDelegate)} {ObjectId}, MethodToken = {MethodToken}";

		public static bool operator ==(RemotingEventDelegate a, RemotingEventDelegate b) => a is null ? b is null : a.Equals(b);

		public static bool operator !=(RemotingEventDelegate a, RemotingEventDelegate b) => !(a == b);

		/// <summary>
		/// Combines the token with the base hash, matching Equals, which needs both the same token
		/// and base equality.
		/// </summary>
		public override int GetHashCode() =>
			(MethodToken, base.GetHashCode()).GetHashCode();

		public override bool Equals(object obj) =>
			ReferenceEquals(this, obj) || obj is RemotingEventDelegate other && Equals(other);

		public bool Equals(RemotingEventDelegate other) =>
			other is not null && MethodToken == other.MethodToken && base.Equals(other);

		public void Invoke<T0, T1>(T0 arg0, T1 arg1)
		{
			using var c = NewCommand(CommandType.InvokeMember);

			InvokeMemberRequest.SerializeHeader(c, ObjectId, MethodToken, null);

			c.SerializeObject(arg0);
			c.SerializeObject(arg1);
			c.Flush();

			InvokeMemberResponse.DeserializeHeader(c, out _);
		}

		public IRemoteConnection BeginInvocation()
		{
			IRemoteConnection c = NewCommand(CommandType.InvokeMember);

			InvokeMemberRequest.SerializeHeader(c, ObjectId, MethodToken, null);

			return c;
		}

		/// <summary>
		/// Flushes the written arguments and reads the response header; c is not disposed here,
		/// which is left to the caller.
		/// </summary>
		public void EndInvocation(IRemoteConnection c)
		{
			c.Flush();

			InvokeMemberResponse.DeserializeHeader(c, out _);
		}
	}
}
