/*
 * Counts the words of the command line's text on the remote side of a channel, then has the remote
 * side call a local delegate back with each word. Both endpoints run in this process: under Mono on
 * Linux the pipe's named objects do not cross processes.
 */
using System;
using Brimeto.Remoting.Channels;

namespace RemotingExample
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			string text = string.Join(" ", args);

			using (var server = new RemotingCore("remoting-example"))
			using (var client = new RemotingCore("remoting-example-client"))
			{
				server.RegisterService<IWordCounter>(() => new WordCounter());

				using (ClientChannel channel = client.Connect(server.ChannelName))
				{
					IWordCounter counter = channel.CreateInstance<IWordCounter>();

					Console.WriteLine($"The remote side counted {counter.CountWords(text)} words in \"{text}\".");

					string notes = counter.VisitWords(text, (int number, string word, out string note) =>
					{
						Console.WriteLine($"The callback received word {number}: {word}");
						note = $"{word}={word.Length}";
						return true;
					});

					Console.WriteLine($"The remote side collected the callback's notes: {notes}");
				}
			}
		}
	}
}
