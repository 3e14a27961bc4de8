namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Serves the calls that clients make on one real object.
	/// </summary>
	public interface IRemotingHost
	{
		RemoteObjectId ObjectId { get; }

		object RealObject { get; }

		/// <summary>
		/// Runs the member that an InvokeMember request names, with the request header already read,
		/// and writes and flushes the reply.
		/// </summary>
		void InvokeMember(IRemoteConnection c, int memberToken, string signature);
	}
}
