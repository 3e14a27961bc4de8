/*
 * Lets delegates cross the remoting channel by claiming any type assignable to IRemotingDelegate.
 * It builds a Host around the real delegate on the serving side and a Proxy on the calling side.
 * Proxy.DynamicInvoke sends an InvokeMember request with the argument array. Host.Invoke runs the
 * delegate and answers with a header, the by-ref arguments and the result.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Brimeto.Remoting.Channels;
using static Brimeto.Remoting.Channels.Messages;
using Brimeto.Remoting.Proxies;

namespace Brimeto.Remoting
{
	public partial class RemotingDelegateMarshaler :
		IRemotingServiceMarshaler,
		IRemotingHostFactory,
		IRemotingProxyFactory
	{
		/// <summary>
		/// A delegate whose target is already a Proxy is returned as that proxy instead of being
		/// wrapped in a new RemotingDelegate.
		/// </summary>
		internal static IRemotingDelegate GetRemotingDelegate(Delegate instance)
		{
			var proxy = instance.Target as Proxy;

			if (proxy != null)
			{
				return proxy;
			}

			return new RemotingDelegate(instance);
		}

		#region IRemotingServiceMarshaler members

		bool IRemotingServiceMarshaler.TryGetRemotingHostFactory(
			Type type,
			Type[] interfaceTypes,
			out IRemotingHostFactory factory)
		{
			if (typeof(IRemotingDelegate).IsAssignableFrom(type))
			{
				factory = this;
				return true;
			}

			factory = null;
			return false;
		}

		bool IRemotingServiceMarshaler.TryGetRemotingProxyFactory(
			Type type,
			Type[] interfaceTypes,
			out IRemotingProxyFactory factory)
		{
			if(typeof(IRemotingDelegate).IsAssignableFrom(type))
			{
				factory = this;
				return true;
			}

			factory = null;
			return false;
		}

		#endregion

		#region IRemotingHostFactory members

		IRemotingHost IRemotingHostFactory.CreateProxy(RemotingHostSetup setup) => new Host(setup);

		#endregion

		#region IRemotingProxyFactory members

		object IRemotingProxyFactory.CreateProxy(RemotingProxySetup setup) => new Proxy(setup);

		#endregion

		#region class Host

		private sealed partial class Host : RemotingHost
		{
			public const int InvokeToken = 1;

			public Host(RemotingHostSetup setup)
				: base(setup)
			{
			}

			protected override string[] Signatures => Array.Empty<string>();

			/// <summary>
			/// Empty when the real object is not a RemotingDelegate, so then no by-ref arguments
			/// are sent back.
			/// </summary>
			private int[] ByRefParameterIndexes =>
				(RealObject as RemotingDelegate)?.ByRefParameterIndexes ?? Array.Empty<int>();

			protected override void InvokeMemberCore(IRemoteConnection c, int memberToken)
			{
				if (memberToken == InvokeToken)
				{
					Invoke(c, memberToken);
				}
				else
				{
					throw new InvalidOperationException("Target member not found.");
				}
			}

			/// <summary>
			/// Deserializing and invoking share one try, so any failure there goes into the
			/// response header and nothing else is written. On success the header carries a null
			/// exception, followed by the by-ref arguments and the result, in the order Proxy reads
			/// them.
			/// </summary>
			private void Invoke(IRemoteConnection c, int memberToken)
			{
				object result;
				object[] args;

				try
				{
					c.DeserializeObject(out args);

					result = ((IRemotingDelegate)RealObject).DynamicInvoke(args);
				}
				catch (Exception ex)
				{
					InvokeMemberResponse.SerializeHeader(c, memberToken, ex);
					return;
				}

				InvokeMemberResponse.SerializeHeader(c, memberToken, exception: null);

				SerializeByRefArgs(c, args, ByRefParameterIndexes);
				c.SerializeObject(result);

				c.Flush();
			}
		}

		#endregion

		#region class Proxy

		private sealed class Proxy : RemotingProxy, IRemotingDelegate
		{
			public Proxy(RemotingProxySetup setup)
				: base(setup)
			{
			}

			object IRemotingDelegate.DynamicInvoke(object[] args)
			{
				using (var c = NewCommand(CommandType.InvokeMember))
				{
					InvokeMemberRequest.SerializeHeader(c, ObjectId, Host.InvokeToken, null);

					c.SerializeObject(args);
					c.Flush();

					InvokeMemberResponse.DeserializeHeader(c, out _);

					DeserializeByRefArgs(c, ref args);

					c.DeserializeObject(out object result);

					return result;
				}
			}

			/// <summary>
			/// Reads a count, then that many index and object pairs, storing each object into args
			/// at its index so changed ref and out values appear in the caller's array.
			/// </summary>
			private static void DeserializeByRefArgs(IRemoteConnection c, ref object[] args)
			{
				c.DeserializeControlData(out int indexCount);

				for (int i = 0; i < indexCount; i++)
				{
					c.DeserializeControlData(out int index);

					c.DeserializeObject(out args[index]);
				}
			}
		}

		#endregion
	}
}
