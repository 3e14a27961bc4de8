using System;
using System.Runtime.Serialization;

namespace Brimeto.Remoting
{
	/// <summary>
	/// Thrown when a pipe or a connection to a remoting service fails.
	/// </summary>
	[Serializable]
	public class RemotingIOException : RemotingException
	{
		public RemotingIOException(string message)
			: base(message)
		{
		}

		public RemotingIOException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected RemotingIOException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
