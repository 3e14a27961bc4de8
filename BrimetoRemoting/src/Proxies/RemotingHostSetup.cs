namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// What a host needs: the id under which clients call it and the object it serves.
	/// </summary>
	public sealed class RemotingHostSetup
	{
		public RemotingHostSetup(RemoteObjectId objectId, object realObject)
		{
			ObjectId = objectId;
			RealObject = realObject;
		}

		public RemoteObjectId ObjectId { get; }

		public object RealObject { get; }
	}
}
