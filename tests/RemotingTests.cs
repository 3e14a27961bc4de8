/*
 * Tests the Brimeto.Remoting stack from the bottom up: raw byte transport over a named pipe,
 * message headers written and read over one RemoteConnection, and then channels between
 * RemotingCore endpoints that create the example's WordCounter remotely, count references, reserve
 * a channel, and pass callbacks and event delegates back across. Converse runs a server action on
 * the pipe server's thread and a client action on the test thread, and it sends any server-side
 * exception back through a task so that it fails the test. OverChannel builds a server core that
 * offers IWordCounter and a client core connected to it, and it disposes both after use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Brimeto.Remoting;
using Brimeto.Remoting.Channels;
using Brimeto.Remoting.IO;
using Brimeto.Remoting.Proxies;
using RemotingExample;
using Xunit;
using static Brimeto.Remoting.Channels.Messages;

namespace FabStation.Tests
{
    // Both ends of a pipe run in this process: under Mono the pipe's named objects do not cross processes.
    public class RemotingTests
    {
        /// <summary>
        /// Each pipe and channel gets a fresh name, so tests never meet each other's named pipes or
        /// wait handles.
        /// </summary>
        private static string NewName() => "fabstation-test-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void Pipe_CarriesManyBlocksBothWaysInOrder_AndServesASecondSessionAfterReset()
        {
            var name = NewName();
            // (byte)(i * 7) wraps around; for example, i = 37 gives 259, which becomes 3. The
            // expected reply is the request reversed.
            var request = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            var expectedReply = Enumerable.Reverse(request).ToArray();

            // 4 blocks of 64 bytes a way: 1000 bytes go round each ring several times.
            using (PipeServer.Start(name, 64, 4, pipe =>
            {
                // The server must hold all 1000 bytes before it can reverse them, and it answers
                // one exchange per call, so the second session gets a reply only if this handler
                // runs again.
                var received = new byte[request.Length];
                pipe.ReadFully(received);
                pipe.Write(Enumerable.Reverse(received).ToArray());
                pipe.Flush();
            }))
            using (var client = PipeClient.Connect(name))
            {
                for (var session = 0; session < 2; session++)
                {
                    if (session == 1)
                    {
                        // After Reset, the client must reconnect within the limit before it sends
                        // the second request over the same PipeClient.
                        client.Reset();
                        Assert.True(client.TryReconnect(5000));
                    }

                    client.PipeStream.Write(request);
                    client.PipeStream.Flush();
                    var reply = new byte[request.Length];
                    client.PipeStream.ReadFully(reply);
                    Assert.Equal(expectedReply, reply);
                }
            }
        }

        [Fact]
        public void Pipe_ConnectingToANameNoServerHas_Fails_AndStartingOnATakenName_IsRefused()
        {
            // A name that no server has started makes Connect throw RemotingIOException.
            Assert.Throws<RemotingIOException>(() => PipeClient.Connect(NewName()));

            var name = NewName();
            // The named wait handle that a server would create for new connections is held here,
            // so Start must see the name as taken. Disposing the handle frees the name afterwards.
            using (new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, PipeNames.GetNewConnectionWaitHandleName(name)))
                Assert.Throws<InvalidOperationException>(() => PipeServer.Start(name, 64, 4, _ => { }));
        }

        // Runs server on the pipe server's thread and client on this one, over one connection.
        private static void Converse(Action<IRemoteConnection> server, Action<IRemoteConnection> client)
        {
            var name = NewName();
            // The result is null when the server action ends normally, or else the exception it
            // threw. An assertion failing on the server thread would otherwise go unseen by the
            // test.
            var served = new TaskCompletionSource<Exception>();
            using (PipeServer.Start(name, 64, 4, pipe =>
            {
                try
                {
                    server(new RemoteConnection(pipe));
                    served.SetResult(null);
                }
                catch (Exception exception)
                {
                    served.SetResult(exception);
                }
            }))
            using (var pipeClient = PipeClient.Connect(name))
            {
                client(new RemoteConnection(pipeClient.PipeStream));
                // The client action has already finished. The server then gets up to 10 seconds to
                // finish, and a non-null result fails the test with the server's exception.
                Assert.True(served.Task.Wait(10000));
                Assert.Null(served.Task.Result);
            }
        }

        [Fact]
        public void Messages_InvokeMemberRequestReadsBackEqual_AndAFailedReplyThrowsTargetInvocationException()
        {
            var target = RemoteObjectId.Create();
            // The arguments mix an int, a string, a null and a double array with a very large
            // value. Assert.Equal compares the nested array element by element, so all of it must
            // come back equal.
            var args = new object[] { 42, "Lot M", null, new[] { 1.5, -2.25, 1e300 } };
            RemoteObjectId readTarget = default;
            int readToken = 0;
            object[] readArgs = null;

            Converse(
                server: c =>
                {
                    // The server reads the header, then the arguments as one object array, and
                    // echoes the token in a reply header that carries an exception.
                    InvokeMemberRequest.DeserializeHeader(c, out readTarget, out readToken, out _);
                    c.DeserializeObject(out readArgs);
                    InvokeMemberResponse.SerializeHeader(c, readToken, new InvalidOperationException("remote failure"));
                    c.Flush();
                },
                client: c =>
                {
                    InvokeMemberRequest.SerializeHeader(c, target, 5, null);
                    c.SerializeObject(args);
                    c.Flush();
                    // A reply that carries an exception is thrown on reading as
                    // TargetInvocationException, with the sent exception type and message inside.
                    var exception = Assert.Throws<TargetInvocationException>(() => InvokeMemberResponse.DeserializeHeader(c, out _));
                    Assert.IsType<InvalidOperationException>(exception.InnerException);
                    Assert.Equal("remote failure", exception.InnerException.Message);
                });

            Assert.Equal(target, readTarget);
            Assert.Equal(5, readToken);
            Assert.Equal(args, readArgs);
        }

        [Fact]
        public void Messages_AVersionOtherThanZero_IsRefused()
        {
            Converse(
                server: c => Assert.Equal("Unsupported version 1; expected 0",
                    Assert.Throws<RemotingException>(() => DecrementRefCountCommand.Deserialize(c, out _)).Message),
                client: c =>
                {
                    // These bytes are a version byte of 1 and an object id, which is what
                    // DecrementRefCountCommand.Deserialize reads. The server side must refuse them
                    // with the exact message.
                    c.SerializeControlData((byte)1);
                    c.SerializeControlData(RemoteObjectId.Create());
                    c.Flush();
                });
        }

        // The example's word counter on a server endpoint, called from a client endpoint as the example does.
        private static void OverChannel(Action<RemotingCore, ClientChannel> use)
        {
            // Two endpoints with separate names: only the server registers the service, and the
            // client reaches it through server.ChannelName.
            using (var server = new RemotingCore(NewName()))
            using (var client = new RemotingCore(NewName()))
            {
                server.RegisterService<IWordCounter>(() => new WordCounter());
                using (var channel = client.Connect(server.ChannelName))
                {
                    use(server, channel);
                }
            }
        }

        [Fact]
        public void Channel_CreatesAnInstance_WhoseMemberRunsRemotely_AndItsExceptionComesBack()
        {
            OverChannel((core, channel) =>
            {
                var counter = channel.CreateInstance<IWordCounter>();
                // The double space between "one" and "two" does not create an empty word, so the
                // count is 3.
                Assert.Equal(3, counter.CountWords("one  two three"));
                // The null reaches the remote CountWords, whose NullReferenceException comes back
                // wrapped in TargetInvocationException.
                var exception = Assert.Throws<TargetInvocationException>(() => counter.CountWords(null));
                Assert.IsType<NullReferenceException>(exception.InnerException);
                // The same remote instance keeps serving after the failed call.
                Assert.Equal(2, counter.CountWords("still served"));
            });
        }

        [Fact]
        public void Channel_CreatesAnInstanceByName_FromTheNamedFactory()
        {
            OverChannel((core, channel) =>
            {
                // The factory is registered after the channel is already open, and
                // CreateInstanceByName still finds it.
                core.RegisterFactory<IWordCounter>("counter", () => new WordCounter());
                Assert.Equal(2, channel.CreateInstanceByName<IWordCounter>("counter").CountWords("named factory"));
                // An unregistered name fails on the server and comes back as
                // TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => channel.CreateInstanceByName<IWordCounter>("unknown"));
            });
        }

        [Fact]
        public void Channel_DecrementRefCountToZero_ReleasesTheObject()
        {
            OverChannel((core, channel) =>
            {
                var counter = channel.CreateInstance<IWordCounter>();
                var objectId = ((RemotingProxy)counter).ObjectId;
                // The count starts at 1 from CreateInstance. This raises it to 2, and the next
                // line lowers it back to 1, so the object stays alive.
                channel.IncrementRefCount(objectId);
                channel.DecrementRefCount(objectId);
                Assert.Equal(1, counter.CountWords("alive"));
                // The count now drops from 1 to 0, which releases the object, so the next call
                // fails remotely.
                channel.DecrementRefCount(objectId);
                var exception = Assert.Throws<TargetInvocationException>(() => counter.CountWords("released"));
                Assert.Contains("has been released", exception.InnerException.Message);
            });
        }

        [Fact]
        public void Channel_ReservedServerOutlivesItsDispose_UntilReleased()
        {
            // The core connects to its own channel, and it is disposed explicitly below, not by a
            // using block, so only the reservation keeps its server running.
            var core = new RemotingCore(NewName());
            core.RegisterService<IWordCounter>(() => new WordCounter());
            using (var channel = core.Connect(core.ChannelName))
            {
                // ReserveChannel answers with the reserved channel's name.
                Assert.Equal(core.ChannelName, channel.ReserveChannel());
                // After Dispose, the reserved server must still create and serve instances until
                // ReleaseChannel is called.
                core.Dispose();
                Assert.Equal(2, channel.CreateInstance<IWordCounter>().CountWords("still up"));
                channel.ReleaseChannel();
            }

            // The server end stops on its own once released.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            // The test polls every 10 ms for up to 15 seconds until the pipe name no longer
            // exists, then asserts that it is gone.
            while (PipeClient.Exists(core.ChannelName) && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(10);
            }

            Assert.False(PipeClient.Exists(core.ChannelName));
        }

        [Fact]
        public void Callback_GetsTheRemoteValues_AndItsOutParameterAndResultReachTheRemoteCaller()
        {
            OverChannel((server, channel) =>
            {
                var received = new List<string>();
                // The callback runs on this side for each word that the remote VisitWords hands
                // it. It returns true for word 1 and false for word 2.
                var notes = channel.CreateInstance<IWordCounter>().VisitWords("alpha beta gamma", (int number, string word, out string note) =>
                {
                    received.Add(number + " " + word);
                    note = word.ToUpperInvariant();
                    return number < 2;
                });
                // No third call follows the false answer for "beta", so "gamma" is never visited.
                Assert.Equal(new[] { "1 alpha", "2 beta" }, received);
                // The remote result is "ALPHA", so the note "BETA", set on the call that returned
                // false, does not appear in it.
                Assert.Equal("ALPHA", notes);
            });
        }

        [Fact]
        public void Callback_ItsExceptionReachesTheRemoteCaller()
        {
            OverChannel((server, channel) =>
            {
                Exception exception = Assert.Throws<TargetInvocationException>(() => channel.CreateInstance<IWordCounter>()
                    .VisitWords("word", (int number, string word, out string note) => throw new InvalidOperationException("callback failed")));
                // The callback's exception crosses to the server and back, so it may arrive under
                // more than one TargetInvocationException. The loop unwraps however many there
                // are.
                while (exception is TargetInvocationException)
                {
                    exception = exception.InnerException;
                }

                Assert.Equal("callback failed", Assert.IsType<InvalidOperationException>(exception).Message);
            });
        }

        [Fact]
        public void EventDelegate_InvokesTheRemoteMemberWithBothArguments_AndACopyIsEqual()
        {
            OverChannel((server, channel) =>
            {
                var counter = (RemotingProxy)channel.CreateInstance<IWordCounter>();
                var received = new List<string>();
                // The existing comment gives 2 as VisitWords' member token; the delegate invokes
                // that member on the remote object.
                var visitWords = new RemotingEventDelegate(channel, counter.ObjectId, 2); // the host's VisitWords token
                // The cast gives the lambda a concrete delegate type to be sent as an argument.
                // Returning true visits both words.
                visitWords.Invoke("one two", (WordVisitor)((int number, string word, out string note) =>
                {
                    received.Add(word);
                    note = "";
                    return true;
                }));
                Assert.Equal(new[] { "one", "two" }, received);

                var copy = new RemotingEventDelegate(visitWords);
                // A copy made through the copy constructor must compare equal with == and give the
                // same hash code.
                Assert.True(copy == visitWords);
                Assert.Equal(visitWords.GetHashCode(), copy.GetHashCode());
            });
        }
    }
}
