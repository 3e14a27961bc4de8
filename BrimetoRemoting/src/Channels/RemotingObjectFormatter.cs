/*
 * Writes delegates, remoting delegates, proxies and objects of [MarshalByRefObject] classes as
 * references: the kind, the type the reader needs, the name of the channel whose endpoint serves
 * the object, and its object id. The reader gets the object's proxy, with a client end connected
 * back to that channel, so calls on it run on the object's own side.
 */
using System;
using Brimeto.Remoting.Proxies;
using Tekla.Technology.Serialization;
using Tekla.Technology.Serialization.IO;

namespace Brimeto.Remoting.Channels
{
	internal sealed class RemotingObjectFormatter : IMarshalByRefObjectFormatter
	{
		private const byte ObjectKind = 0;
		private const byte DelegateKind = 1;

		private readonly RemotingCore _core;

		public RemotingObjectFormatter(RemotingCore core)
		{
			_core = core;
		}

		public bool IsMarshalByRef(object value) =>
			value is Delegate || value is IRemotingDelegate || value is RemotingProxy
			|| value.GetType().IsDefined(typeof(MarshalByRefObjectAttribute), false);

		public void Serialize(IBinaryWriter writer, object value)
		{
			Type type;

			if (value is Delegate callback)
			{
				writer.Write(DelegateKind);
				type = callback.GetType();
				value = RemotingDelegateMarshaler.GetRemotingDelegate(callback);
			}
			else
			{
				writer.Write(ObjectKind);
				type = _core.GetServiceType(value.GetType());
			}

			writer.Write(type.AssemblyQualifiedName);

			if (value is RemotingProxy proxy)
			{
				writer.Write(proxy.Channel.LocalChannelName);
				proxy.ObjectId.Write(writer);
			}
			else
			{
				writer.Write(_core.ChannelName);
				_core.GetPrivateHostId(value).Write(writer);
			}
		}

		public object Deserialize(IBinaryReader reader)
		{
			byte kind = reader.ReadByte();
			Type type = Type.GetType(reader.ReadString(), throwOnError: true);
			string channelName = reader.ReadString();
			RemoteObjectId objectId = RemoteObjectId.Read(reader);
			Type proxyType = kind == DelegateKind ? typeof(IRemotingDelegate) : type;

			object instance = channelName == _core.ChannelName
				? _core.GetHostedObject(objectId)
				: _core.GetOrCreateRemotingProxy(objectId, () => _core.CreateProxy(proxyType, _core.GetChannel(channelName), objectId));

			return kind == DelegateKind ? RemotingDelegate.CreateProxyDelegate(type, (IRemotingDelegate)instance) : instance;
		}
	}
}
