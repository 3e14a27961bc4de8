/*
 * The client end of a channel. Each command takes the pipe alone and starts with its CommandType;
 * disposing the command's connection ends it, and the next command reconnects the pipe, so that
 * between commands the server end is free to serve others or to stop.
 */
using System;
using System.Threading;
using Brimeto.Remoting.IO;
using Tekla.Technology.Serialization;
using static Brimeto.Remoting.Channels.Messages;

namespace Brimeto.Remoting.Channels
{
	public sealed class ClientChannel : IClientChannel, IRemotingChannel, IDisposable
	{
		private const int ReconnectTimeoutInMilliseconds = 10000;

		private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);
		private readonly PipeClient _pipeClient;
		private bool _isConnected = true;

		internal ClientChannel(IRemotingCore core, string channelName, IMarshalByRefObjectFormatter formatter)
		{
			Core = core;
			Formatter = formatter;
			LocalChannelName = channelName;
			_pipeClient = PipeClient.Connect(channelName);
		}

		public string LocalChannelName { get; }

		/// <summary>
		/// The name the server gave when the channel was reserved.
		/// </summary>
		public string RemoteChannelName { get; private set; }

		private IRemotingCore Core { get; }

		private IMarshalByRefObjectFormatter Formatter { get; }

		public void Dispose() => _pipeClient.Dispose();

		public RemoteObjectId CreateInstance(string interfaceName) => Create(CommandType.CreateInstance, interfaceName);

		public RemoteObjectId CreateInstanceByName(string name) => Create(CommandType.CreateInstanceByName, name);

		public void IncrementRefCount(RemoteObjectId objectId)
		{
			using var c = NewCommand(CommandType.IncrementRefCount);

			IncrementRefCountCommand.Serialize(c, objectId);
			c.Flush();
		}

		public void DecrementRefCount(RemoteObjectId objectId)
		{
			using var c = NewCommand(CommandType.DecrementRefCount);

			DecrementRefCountCommand.Serialize(c, objectId);
			c.Flush();
		}

		/// <summary>
		/// Keeps the channel's server end up, even when its owner disposes it, until ReleaseChannel.
		/// </summary>
		public string ReserveChannel()
		{
			using var c = NewCommand(CommandType.ReserveChannel);

			ReserveChannelRequest.Serialize(c);
			c.Flush();
			ReserveChannelResponse.Deserialize(c, out string channelName);

			return RemoteChannelName = channelName;
		}

		public void ReleaseChannel()
		{
			using var c = NewCommand(CommandType.ReleaseChannel);

			ReleaseChannelCommand.Serialize(c, RemoteChannelName);
			c.Flush();
		}

		public T CreateInstance<T>() where T : class => (T)CreateInstance(typeof(T));

		public object CreateInstance(Type interfaceType) => GetProxy(interfaceType, CreateInstance(interfaceType.FullName));

		public T CreateInstanceByName<T>(string name) where T : class => (T)CreateInstanceByName(typeof(T), name);

		public object CreateInstanceByName(Type interfaceType, string name) => GetProxy(interfaceType, CreateInstanceByName(name));

		public IRemoteConnection NewCommand(CommandType commandType)
		{
			_commandLock.Wait();

			try
			{
				if (!_isConnected && !(_isConnected = _pipeClient.TryReconnect(ReconnectTimeoutInMilliseconds)))
				{
					throw new RemotingTimeoutException($"The remoting channel '{LocalChannelName}' did not answer in time.");
				}

				var c = new RemoteConnection(_pipeClient.PipeStream, new CommandEnd(this), Formatter);
				c.SerializeControlData(commandType);

				return c;
			}
			catch
			{
				_commandLock.Release();
				throw;
			}
		}

		private RemoteObjectId Create(CommandType commandType, string name)
		{
			using var c = NewCommand(commandType);

			CreateInstanceRequest.Serialize(c, name);
			c.Flush();
			CreateInstanceResponse.Deserialize(c, out RemoteObjectId objectId);

			return objectId;
		}

		private object GetProxy(Type interfaceType, RemoteObjectId objectId) =>
			Core.GetOrCreateRemotingProxy(objectId, () => Core.RemotingFactoryService.CreateProxy(interfaceType, this, objectId));

		private void EndCommand()
		{
			try
			{
				_pipeClient.Reset();
				_isConnected = false;

				// Waits until the server end has ended the session too: the pipe's next writes start
				// again at its first block, which the server may not have read yet.
				var pipe = (MmfPipeStream)_pipeClient.PipeStream;
				SpinWait.SpinUntil(() => pipe.IsOpen || pipe.IsWriteBufferClosed, ReconnectTimeoutInMilliseconds);
			}
			finally
			{
				_commandLock.Release();
			}
		}

		private sealed class CommandEnd : IDisposable
		{
			private ClientChannel _channel;

			public CommandEnd(ClientChannel channel) => _channel = channel;

			public void Dispose() => Interlocked.Exchange(ref _channel, null)?.EndCommand();
		}
	}
}
