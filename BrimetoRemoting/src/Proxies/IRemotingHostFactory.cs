/*
 * Builds the host that serves the calls on one real object.
 */
namespace Brimeto.Remoting.Proxies
{
	public interface IRemotingHostFactory
	{
		IRemotingHost CreateProxy(RemotingHostSetup setup);
	}
}
