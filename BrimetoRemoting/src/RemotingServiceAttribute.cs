using System;

namespace Brimeto.Remoting
{
	/// <summary>
	/// Names the IRemotingServiceMarshaler type that creates hosts and proxies of the marked type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
	public sealed class RemotingServiceAttribute : Attribute
	{
		public RemotingServiceAttribute(Type marshalerType)
		{
			MarshalerType = marshalerType;
		}

		public Type MarshalerType { get; }
	}
}
