using System;

namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Gives the factories of hosts and proxies for the types it serves; a type names its marshaler
	/// with <see cref="RemotingServiceAttribute"/>.
	/// </summary>
	public interface IRemotingServiceMarshaler
	{
		bool TryGetRemotingHostFactory(Type type, Type[] interfaceTypes, out IRemotingHostFactory factory);

		bool TryGetRemotingProxyFactory(Type type, Type[] interfaceTypes, out IRemotingProxyFactory factory);
	}
}
