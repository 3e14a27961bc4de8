using System;
using Brimeto.Remoting.Channels;

namespace Brimeto.Remoting
{
	/// <summary>
	/// Refers to an object on the other end of a client channel; two references are equal when they
	/// name the same object over the same channel.
	/// </summary>
	public abstract class RemotingObjectReference
	{
		protected RemotingObjectReference(IClientChannel channel, RemoteObjectId objectId)
		{
			Channel = channel;
			ObjectId = objectId;
		}

		public IClientChannel Channel { get; }

		public RemoteObjectId ObjectId { get; }

		public override bool Equals(object obj) =>
			obj is RemotingObjectReference other && Equals(Channel, other.Channel) && ObjectId == other.ObjectId;

		public override int GetHashCode() => (Channel, ObjectId).GetHashCode();

		protected IRemoteConnection NewCommand(CommandType commandType) => Channel.NewCommand(commandType);
	}
}
