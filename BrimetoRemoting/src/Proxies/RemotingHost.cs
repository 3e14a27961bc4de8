using System;
using static Brimeto.Remoting.Channels.Messages;

namespace Brimeto.Remoting.Proxies
{
	/// <summary>
	/// Base of the server-side hosts of real objects. A member is named by its token, or, when the
	/// token is 0, by its signature, whose place in Signatures plus one is its token.
	/// </summary>
	public abstract class RemotingHost : IRemotingHost
	{
		protected RemotingHost(RemotingHostSetup setup)
		{
			ObjectId = setup.ObjectId;
			RealObject = setup.RealObject;
		}

		public RemoteObjectId ObjectId { get; }

		public object RealObject { get; }

		protected abstract string[] Signatures { get; }

		/// <summary>
		/// A failure that InvokeMemberCore lets through goes back to the client as the reply's
		/// exception, and the reply is flushed on both paths.
		/// </summary>
		public void InvokeMember(IRemoteConnection c, int memberToken, string signature)
		{
			if (memberToken == 0)
			{
				memberToken = Array.IndexOf(Signatures, signature) + 1;
			}

			try
			{
				InvokeMemberCore(c, memberToken);
			}
			catch (Exception ex)
			{
				InvokeMemberResponse.SerializeHeader(c, memberToken, ex);
			}

			c.Flush();
		}

		protected abstract void InvokeMemberCore(IRemoteConnection c, int memberToken);
	}
}
