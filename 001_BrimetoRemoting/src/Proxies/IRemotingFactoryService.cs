namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Creates the hosts and proxies of remoting services.
	/// </summary>
	public interface IRemotingFactoryService
	{
	}
}
