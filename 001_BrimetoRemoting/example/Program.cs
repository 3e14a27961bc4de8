/*
 * Counts the words of the command line's text on the remote side of a channel. Both ends run in
 * this process: under Mono on Linux the pipe's named objects do not cross processes.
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

			using (var core = new RemotingCore("remoting-example"))
			{
				core.RegisterService<IWordCounter>(() => new WordCounter());

				using (ClientChannel channel = core.Connect(core.ChannelName))
				{
					IWordCounter counter = channel.CreateInstance<IWordCounter>();

					Console.WriteLine($"The remote side counted {counter.CountWords(text)} words in \"{text}\".");
				}
			}
		}
	}
}
