using Brimeto.Remoting.Channels;

namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Base of the client-side stand-ins of remote objects: each call is a command over the channel.
	/// </summary>
	public abstract class RemotingProxy
	{
		protected RemotingProxy(RemotingProxySetup setup)
		{
			Channel = setup.Channel;
			ObjectId = setup.ObjectId;
		}

		public IClientChannel Channel { get; }

		public RemoteObjectId ObjectId { get; }

		protected IRemoteConnection NewCommand(CommandType commandType) => Channel.NewCommand(commandType);
	}
}
