/*
 * Builds the client-side proxy that forwards calls to one remote object.
 */
namespace Brimeto.Remoting.Proxies
{
	public interface IRemotingProxyFactory
	{
		object CreateProxy(RemotingProxySetup setup);
	}
}
