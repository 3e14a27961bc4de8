using System;
using Brimeto.Remoting.Channels;

namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Creates the hosts and proxies of remoting services through the marshalers that their
	/// <see cref="RemotingServiceAttribute"/> names.
	/// </summary>
	public interface IRemotingFactoryService
	{
		IRemotingHost CreateHost(Type type, RemoteObjectId objectId, object realObject);

		object CreateProxy(Type type, IClientChannel channel, RemoteObjectId objectId);
	}
}
