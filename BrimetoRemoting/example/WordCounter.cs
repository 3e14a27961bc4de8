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
	/// <summary>
	/// RemotingCore reads this attribute from WordCounter's interfaces, since the class itself has
	/// none, and creates the named marshaler, which gives the two factories below.
	/// </summary>
	[RemotingService(typeof(GeneratedRemotingServiceMarshaler<IWordCounter, WordCounterHostFactory, WordCounterProxyFactory>))]
	public interface IWordCounter
	{
		int CountWords(string text);

		/// <summary>
		/// Calls the visitor back with each word and its number until it returns false, and joins
		/// the notes that it gave back.
		/// </summary>
		string VisitWords(string text, WordVisitor visitor);
	}

	/// <summary>
	/// The remoting formatter writes a delegate as a reference, so the host gets a proxy delegate
	/// whose calls run back on the caller's side.
	/// </summary>
	public delegate bool WordVisitor(int number, string word, out string note);

	public sealed class WordCounter : IWordCounter
	{
		/// <summary>
		/// A null separator splits on whitespace, and dropping empty entries makes runs of spaces
		/// count once: "a  b" gives 2 and an empty text gives 0.
		/// </summary>
		public int CountWords(string text) => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;

		public string VisitWords(string text, WordVisitor visitor)
		{
			var notes = new System.Collections.Generic.List<string>();
			string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

			// The bounds test runs first, so the visitor is never called past the last word; a
			// false return ends the loop before that call's note is added.
			for (int i = 0; i < words.Length && visitor(i + 1, words[i], out string note); i++)
			{
				notes.Add(note);
			}

			return string.Join(", ", notes);
		}
	}

	public sealed class WordCounterHostFactory : IRemotingHostFactory
	{
		/// <summary>
		/// Each token is the member's place in Signatures plus one, which RemotingHost relies on
		/// when a request names the member by signature alone.
		/// </summary>
		internal const int CountWordsToken = 1;
		internal const int VisitWordsToken = 2;

		public IRemotingHost CreateProxy(RemotingHostSetup setup) => new Host(setup);

		private sealed class Host : RemotingHost
		{
			public Host(RemotingHostSetup setup)
				: base(setup)
			{
			}

			protected override string[] Signatures => new[] { "Int32 CountWords(String)", "String VisitWords(String, WordVisitor)" };

			/// <summary>
			/// Both proxy methods write the text first, so it is read before the switch; an unknown
			/// token throws, and the base InvokeMember sends that back as the reply's exception.
			/// </summary>
			protected override void InvokeMemberCore(IRemoteConnection c, int memberToken)
			{
				c.DeserializeObject(out string text);
				object result;

				switch (memberToken)
				{
					case CountWordsToken:
						result = ((IWordCounter)RealObject).CountWords(text);
						break;

					case VisitWordsToken:
						c.DeserializeObject(out WordVisitor visitor);
						result = ((IWordCounter)RealObject).VisitWords(text, visitor);
						break;

					default:
						throw new InvalidOperationException("Target member not found.");
				}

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
				// Disposing the connection ends the command and frees the channel for the next
				// one.
				using var c = NewCommand(CommandType.InvokeMember);

				InvokeMemberRequest.SerializeHeader(c, ObjectId, WordCounterHostFactory.CountWordsToken, null);
				c.SerializeObject(text);
				c.Flush();

				InvokeMemberResponse.DeserializeHeader(c, out _);
				c.DeserializeObject(out int result);

				return result;
			}

			public string VisitWords(string text, WordVisitor visitor)
			{
				using var c = NewCommand(CommandType.InvokeMember);

				InvokeMemberRequest.SerializeHeader(c, ObjectId, WordCounterHostFactory.VisitWordsToken, null);
				c.SerializeObject(text);
				c.SerializeObject(visitor);
				c.Flush();

				InvokeMemberResponse.DeserializeHeader(c, out _);
				c.DeserializeObject(out string result);

				return result;
			}
		}
	}
}
