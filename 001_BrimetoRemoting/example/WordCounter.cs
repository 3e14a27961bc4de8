/*
 * A remoting service with its host and proxy written by hand: the proxy sends each call as an
 * InvokeMember command, and the host runs it on the real object and writes the result back.
 */
using System;
using Brimeto.Remoting;
using Brimeto.Remoting.Channels;
using Brimeto.Remoting.CodeGeneration;
using Brimeto.Remoting.Proxies;
using static Brimeto.Remoting.Channels.Messages;

namespace RemotingExample
{
	[RemotingService(typeof(GeneratedRemotingServiceMarshaler<IWordCounter, WordCounterHostFactory, WordCounterProxyFactory>))]
	public interface IWordCounter
	{
		int CountWords(string text);
	}

	public sealed class WordCounter : IWordCounter
	{
		public int CountWords(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
	}

	public sealed class WordCounterHostFactory : IRemotingHostFactory
	{
		internal const int CountWordsToken = 1;

		public IRemotingHost CreateProxy(RemotingHostSetup setup) => new Host(setup);

		private sealed class Host : RemotingHost
		{
			public Host(RemotingHostSetup setup)
				: base(setup)
			{
			}

			protected override string[] Signatures => new[] { "Int32 CountWords(String)" };

			protected override void InvokeMemberCore(IRemoteConnection c, int memberToken)
			{
				if (memberToken != CountWordsToken)
				{
					throw new InvalidOperationException("Target member not found.");
				}

				c.DeserializeObject(out string text);
				int result = ((IWordCounter)RealObject).CountWords(text);

				InvokeMemberResponse.SerializeHeader(c, memberToken);
				c.SerializeObject(result);
			}
		}
	}

	public sealed class WordCounterProxyFactory : IRemotingProxyFactory
	{
		public object CreateProxy(RemotingProxySetup setup) => new Proxy(setup);

		private sealed class Proxy : RemotingProxy, IWordCounter
		{
			public Proxy(RemotingProxySetup setup)
				: base(setup)
			{
			}

			public int CountWords(string text)
			{
				using var c = NewCommand(CommandType.InvokeMember);

				InvokeMemberRequest.SerializeHeader(c, ObjectId, WordCounterHostFactory.CountWordsToken, null);
				c.SerializeObject(text);
				c.Flush();

				InvokeMemberResponse.DeserializeHeader(c, out _);
				c.DeserializeObject(out int result);

				return result;
			}
		}
	}
}
