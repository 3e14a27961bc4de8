using Brimeto.Remoting.Channels;

namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// What a proxy needs: the channel to the remote object and that object's id.
	/// </summary>
	public sealed class RemotingProxySetup
	{
		public RemotingProxySetup(IClientChannel channel, RemoteObjectId objectId)
		{
			Channel = channel;
			ObjectId = objectId;
		}

		public IClientChannel Channel { get; }

		public RemoteObjectId ObjectId { get; }
	}
}
