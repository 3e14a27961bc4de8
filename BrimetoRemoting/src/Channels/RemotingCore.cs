/*
 * One endpoint of the library. It runs the server end of the channel named ChannelName: each
 * client connection carries one command, read from its CommandType and served with the Messages
 * layouts on the pipe server's thread. It creates hosts and proxies through the marshalers that
 * [RemotingService] names, keeps proxies by object id, and connects client ends to channels.
 * Objects that it hands out by reference are served through private hosts, which stay published
 * while the other side holds a reference count on them or for CallbackTimeout after they were
 * last handed out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brimeto.Remoting.Collections;
using Brimeto.Remoting.IO;
using Brimeto.Remoting.Proxies;
using static Brimeto.Remoting.Channels.Messages;

namespace Brimeto.Remoting.Channels
{
	public sealed class RemotingCore : IRemotingCore, IRemotingFactoryService, IDisposable
	{
		private const int BlockSize = 4096;
		private const int BlockCount = 16;

		private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(1);

		private readonly object _sync = new object();
		private readonly ConcurrentDictionary<string, (Type Type, Func<object> Create)> _services = new();
		private readonly ConcurrentDictionary<string, (Type Type, Func<object> Create)> _factories = new();
		private readonly ConcurrentDictionary<Type, IRemotingServiceMarshaler> _marshalers = new();
		private readonly SinglyLinkedDictionary<RemoteObjectId, IRemotingHost> _hosts = new();
		private readonly SinglyLinkedDictionary<RemoteObjectId, object> _proxies = new();
		private readonly Dictionary<object, IRemotingHost> _privateHosts = new();
		private readonly HashSet<RemoteObjectId> _countedObjects = new();
		private readonly ExpiringCollection<IRemotingHost> _expiringHosts;
		private readonly ConcurrentDictionary<string, Lazy<ClientChannel>> _channels = new();
		private readonly RemotingObjectFormatter _formatter;
		private readonly HistoryBuffer<RemoteObjectId> _releasedObjects = new(64);
		private readonly RefCount<RemoteObjectId, IRemotingHost> _objectRefCounts;
		private readonly RefCount<string, object> _channelRefCount;
		private readonly PipeServer _pipeServer;
		private bool _isReserved;
		private bool _isDisposeRequested;

		/// <summary>
		/// Starts the server end of the channel named <paramref name="channelName"/>.
		/// </summary>
		public RemotingCore(string channelName)
		{
			ChannelName = channelName;
			_formatter = new RemotingObjectFormatter(this);
			_expiringHosts = new ExpiringCollection<IRemotingHost>(CallbackTimeout, OnCallbackTimeout);

			_objectRefCounts = new RefCount<RemoteObjectId, IRemotingHost>(
				(objectId, host) =>
				{
					lock (_sync)
					{
						_countedObjects.Add(objectId);

						if (host != null)
						{
							_hosts[objectId] = host;
						}
					}
				},
				(objectId, _) =>
				{
					lock (_sync)
					{
						_countedObjects.Remove(objectId);
						RemoveHost(objectId);
					}
				});

			_channelRefCount = new RefCount<string, object>(
				(_, _) => { lock (_sync) _isReserved = true; },
				(_, _) => OnChannelReleased());

			_pipeServer = PipeServer.Start(channelName, BlockSize, BlockCount, Serve);
		}

		public string ChannelName { get; }

		public IRemotingFactoryService RemotingFactoryService => this;

		/// <summary>
		/// Makes CreateInstance of interface <typeparamref name="T"/> give a new object from <paramref name="create"/>.
		/// </summary>
		public void RegisterService<T>(Func<T> create) where T : class =>
			_services[typeof(T).FullName] = (typeof(T), create);

		/// <summary>
		/// Makes CreateInstanceByName of <paramref name="name"/> give the object from <paramref name="create"/>.
		/// </summary>
		public void RegisterFactory<T>(string name, Func<T> create) where T : class =>
			_factories[name] = (typeof(T), create);

		/// <summary>
		/// Connects a client end, whose proxies this endpoint keeps, to the channel named <paramref name="channelName"/>.
		/// </summary>
		public ClientChannel Connect(string channelName) => new ClientChannel(this, channelName, _formatter);

		/// <summary>
		/// Stops the server end, at once or, while a client holds a reservation, once it is released.
		/// </summary>
		public void Dispose()
		{
			lock (_sync)
			{
				_isDisposeRequested = true;

				if (_isReserved)
				{
					return;
				}
			}

			Stop();
		}

		public Type[] CollectInterfaces(Type type) => type.GetInterfaces();

		public object GetOrCreateRemotingProxy(RemoteObjectId remoteObjectId, Func<object> createProxy)
		{
			lock (_sync) return _proxies.GetOrAdd(remoteObjectId, _ => createProxy());
		}

		public bool TryGetRemotingProxy(RemoteObjectId remoteObjectId, out object instance)
		{
			lock (_sync) return _proxies.TryGetValue(remoteObjectId, out instance);
		}

		/// <summary>
		/// Serves an object handed out by reference; it is released after CallbackTimeout unless the
		/// other side holds a reference count on it.
		/// </summary>
		public void PublishPrivateHost(IRemotingHost host)
		{
			lock (_sync)
			{
				_hosts[host.ObjectId] = host;
				_privateHosts[host.RealObject] = host;
				_expiringHosts.Add(host);

				// Sweeps out the hosts whose timeout has passed.
				_expiringHosts.TryTake(_ => false, out _);
			}
		}

		public void UnpublishPrivateHost(IRemotingHost host)
		{
			lock (_sync) RemoveHost(host.ObjectId);
		}

		public IRemotingHost CreateHost(Type type, RemoteObjectId objectId, object realObject)
		{
			if (!GetMarshaler(type).TryGetRemotingHostFactory(type, CollectInterfaces(type), out IRemotingHostFactory factory))
			{
				throw new RemotingException($"No remoting host serves '{type.FullName}'.");
			}

			return factory.CreateProxy(new RemotingHostSetup(objectId, realObject));
		}

		public object CreateProxy(Type type, IClientChannel channel, RemoteObjectId objectId)
		{
			if (!GetMarshaler(type).TryGetRemotingProxyFactory(type, CollectInterfaces(type), out IRemotingProxyFactory factory))
			{
				throw new RemotingException($"No remoting proxy serves '{type.FullName}'.");
			}

			return factory.CreateProxy(new RemotingProxySetup(channel, objectId));
		}

		/// <summary>
		/// The type itself or the first of its interfaces that names its marshaler.
		/// </summary>
		internal Type GetServiceType(Type type) =>
			new[] { type }.Concat(CollectInterfaces(type)).FirstOrDefault(candidate => candidate.IsDefined(typeof(RemotingServiceAttribute), false))
			?? throw new RemotingException($"'{type.FullName}' and its interfaces name no remoting service.");

		/// <summary>
		/// The id under which <paramref name="realObject"/> is served, published on first use.
		/// </summary>
		internal RemoteObjectId GetPrivateHostId(object realObject)
		{
			lock (_sync)
			{
				if (_privateHosts.TryGetValue(realObject, out IRemotingHost host))
				{
					return host.ObjectId;
				}
			}

			IRemotingHost newHost = CreateHost(GetServiceType(realObject.GetType()), RemoteObjectId.Create(), realObject);
			PublishPrivateHost(newHost);

			return newHost.ObjectId;
		}

		internal object GetHostedObject(RemoteObjectId objectId)
		{
			lock (_sync)
			{
				return _hosts.TryGetValue(objectId, out IRemotingHost host)
					? host.RealObject
					: throw new RemotingException($"Remote object {objectId} has been released.");
			}
		}

		/// <summary>
		/// One client end a channel name, through which references from that channel are called.
		/// </summary>
		internal ClientChannel GetChannel(string channelName) =>
			_channels.GetOrAdd(channelName, name => new Lazy<ClientChannel>(() => Connect(name))).Value;

		private void RemoveHost(RemoteObjectId objectId)
		{
			if (_hosts.TryGetValue(objectId, out IRemotingHost host))
			{
				_hosts.Remove(objectId);
				_releasedObjects.Add(objectId);

				if (host.RealObject != null && _privateHosts.TryGetValue(host.RealObject, out IRemotingHost privateHost) && privateHost == host)
				{
					_privateHosts.Remove(host.RealObject);
				}
			}
		}

		private void OnCallbackTimeout(IRemotingHost host)
		{
			if (!_countedObjects.Contains(host.ObjectId))
			{
				RemoveHost(host.ObjectId);
			}
		}

		private IRemotingServiceMarshaler GetMarshaler(Type type)
		{
			RemotingServiceAttribute attribute = GetServiceType(type).GetCustomAttribute<RemotingServiceAttribute>(false);

			return _marshalers.GetOrAdd(attribute.MarshalerType, marshalerType => (IRemotingServiceMarshaler)Activator.CreateInstance(marshalerType));
		}

		private void OnChannelReleased()
		{
			lock (_sync)
			{
				_isReserved = false;

				if (!_isDisposeRequested)
				{
					return;
				}
			}

			// The release is served on the pipe server's own thread, which ends this command before
			// the server can stop.
			new Thread(Stop) { IsBackground = true }.Start();
		}

		private void Stop()
		{
			foreach (Lazy<ClientChannel> channel in _channels.Values)
			{
				channel.Value.Dispose();
			}

			_pipeServer.Dispose();
		}

		private void Serve(IPipeStream pipe)
		{
			var c = new RemoteConnection(pipe, null, _formatter);

			CommandType commandType;

			try
			{
				c.DeserializeControlData(out commandType);
			}
			catch (RemotingIOException)
			{
				// A client end that is disposed closes its pipe without sending a command.
				return;
			}

			switch (commandType)
			{
				case CommandType.CreateInstance:
					CreateInstanceRequest.Deserialize(c, out string serviceName);
					ReplyCreated(c, _services, serviceName);
					break;

				case CommandType.CreateInstanceByName:
					CreateInstanceRequest.Deserialize(c, out string name);
					ReplyCreated(c, _factories, name);
					break;

				case CommandType.InvokeMember:
					InvokeMemberRequest.DeserializeHeader(c, out RemoteObjectId objectId, out int memberToken, out string signature);
					IRemotingHost host;

					lock (_sync) _hosts.TryGetValue(objectId, out host);

					if (host != null)
					{
						host.InvokeMember(c, memberToken, signature);
					}
					else
					{
						string state = _releasedObjects.Contains(objectId) ? "has been released" : "does not exist";
						InvokeMemberResponse.SerializeHeader(c, memberToken, new RemotingException($"Remote object {objectId} {state}."));
						c.Flush();
					}

					break;

				case CommandType.IncrementRefCount:
					IncrementRefCountCommand.Deserialize(c, out objectId);

					lock (_sync)
					{
						if (!_hosts.ContainsKey(objectId))
						{
							throw new RemotingException($"Remote object {objectId} does not exist.");
						}
					}

					_objectRefCounts.Increment(objectId);
					break;

				case CommandType.DecrementRefCount:
					DecrementRefCountCommand.Deserialize(c, out objectId);
					_objectRefCounts.Decrement(objectId);
					break;

				case CommandType.ReserveChannel:
					ReserveChannelRequest.Deserialize(c);
					_channelRefCount.Increment(ChannelName);
					ReserveChannelResponse.Serialize(c, ChannelName);
					c.Flush();
					break;

				case CommandType.ReleaseChannel:
					ReleaseChannelCommand.Deserialize(c, out string channelName);
					_channelRefCount.Decrement(channelName);
					break;

				default:
					throw new RemotingException($"Unknown command {commandType}.");
			}
		}

		/// <summary>
		/// Creates the registered object and its host, whose reference count starts at 1.
		/// </summary>
		private void ReplyCreated(IRemoteConnection c, ConcurrentDictionary<string, (Type Type, Func<object> Create)> registrations, string name)
		{
			RemoteObjectId objectId = RemoteObjectId.Create();

			try
			{
				if (!registrations.TryGetValue(name, out var registration))
				{
					throw new RemotingException($"Nothing is registered as '{name}' on channel '{ChannelName}'.");
				}

				_objectRefCounts.Increment(objectId, CreateHost(registration.Type, objectId, registration.Create()));
			}
			catch (Exception ex)
			{
				CreateInstanceResponse.Serialize(c, RemoteObjectId.Empty, ex);
				c.Flush();
				return;
			}

			CreateInstanceResponse.Serialize(c, objectId);
			c.Flush();
		}
	}
}
