/*
 * Exception for remoting errors, such as a received value differing from the expected one; the
 * protected constructor and GetObjectData support runtime serialization of it.
 */
using System;
using System.Runtime.Serialization;

namespace Brimeto.Remoting
{
	[Serializable]
	public class RemotingException : SystemException
	{
		public RemotingException(string message)
			: base(message)
		{
		}

		public RemotingException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected RemotingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
	}
}
