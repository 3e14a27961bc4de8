using System;
using System.Runtime.Serialization;

namespace Brimeto.Remoting
{
	/// <summary>
	/// Thrown when the other end of a pipe does not answer in time.
	/// </summary>
	[Serializable]
	public class RemotingTimeoutException : RemotingException
	{
		public RemotingTimeoutException(string message)
			: base(message)
		{
		}

		public RemotingTimeoutException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected RemotingTimeoutException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
