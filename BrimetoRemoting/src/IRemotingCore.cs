/*
 * Contract through which remoting code reaches a channel's name and factory service, looks up or
 * creates proxies by RemoteObjectId, and publishes or withdraws private hosts.
 */
using System;
using Brimeto.Remoting.Proxies;

namespace Brimeto.Remoting
{
    public interface IRemotingCore
    {
        string ChannelName { get; }

        IRemotingFactoryService RemotingFactoryService { get; }

        Type[] CollectInterfaces(Type type);

        object GetOrCreateRemotingProxy(RemoteObjectId remoteObjectId, Func<object> createProxy);

        bool TryGetRemotingProxy(RemoteObjectId remoteObjectId, out object instance);

        void PublishPrivateHost(IRemotingHost host);

        void UnpublishPrivateHost(IRemotingHost host);
    }
}
