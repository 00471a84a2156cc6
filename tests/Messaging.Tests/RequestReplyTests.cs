/*
 * Checks MessageClient and MessageServer over a real loopback TCP connection. It covers sync and
 * callback requests, partial and final replies, unhandled and unsolicited messages, a handler's
 * exception, and the Died event on Close. A slow encoder and a closed stream check
 * StopDispatchingMessages and WriteFailure. Joined builds each connected pair and runs both
 * dispatch loops on background threads, and every wait gives up after ten seconds so that a lost
 * reply fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class RequestReplyTests
	{
		/// <summary>
		/// A MessageServer and a MessageClient joined over a loopback TCP connection in the PELRAVIA
		/// binary form, each dispatching on its own thread.
		/// </summary>
		sealed class Joined : IDisposable
		{
			public readonly MessageServer Server;
			public readonly MessageClient Client;
			readonly TcpClient _clientSide;
			readonly TcpClient _serverSide;

			public Joined(bool syncwrites, MessageDispatchCallback handler)
			{
				var listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				_clientSide = new TcpClient();
				// Connect completes against the listen backlog, so the same thread can call
				// AcceptTcpClient after it.
				_clientSide.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
				_serverSide = listener.AcceptTcpClient();
				// Only one connection is needed, so the listener stops once it has been accepted.
				listener.Stop();

				var ss = _serverSide.GetStream();
				// The server and the client each get a reader and a writer on their own end's
				// stream, and syncwrites is passed to both.
				Server = new MessageServer(new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(ss)), new PELRAVIAMessageEncoder(new PELRAVIA.BinaryWriter(ss)), syncwrites);
				Server.DispatchRequest += handler;
				var cs = _clientSide.GetStream();
				Client = new MessageClient(new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(cs)), new PELRAVIAMessageEncoder(new PELRAVIA.BinaryWriter(cs)), syncwrites);
				// Both loops start after the handler is attached, so no request is dispatched
				// before the handler is in place.
				_Run(Server.DispatchRequests);
				_Run(Client.DispatchMessages);
			}

			static void _Run(ThreadStart loop)
			{
				// Closing the connection ends a loop with an exception.
				var t = new Thread(() => { try { loop(); } catch (Exception) { } });
				t.IsBackground = true;
				t.Start();
			}

			public void Dispose()
			{
				// Server and client are closed before the sockets, and closing the sockets ends
				// the loops' blocked reads.
				Server.Close();
				Client.Dispose();
				_clientSide.Close();
				_serverSide.Close();
			}
		}

		/// <summary>
		/// SendSyncRequest, failing the test instead of waiting for ever.
		/// </summary>
		static int _Sync(MessageClient client, int x)
		{
			// Running the call in a task lets the wait be bounded, because Wait(10000) returns
			// false on a timeout.
			var t = System.Threading.Tasks.Task.Run(() => client.SendSyncRequest(new Ping { X = x }));
			Assert.True(t.Wait(10000), "no reply came");
			return ((Ping)t.Result).X;
		}

		static string _Take(BlockingCollection<string> got)
		{
			string s;
			// TryTake returns false when nothing arrives within 10000 ms, so the test fails with a
			// message instead of blocking.
			Assert.True(got.TryTake(out s, 10000), "nothing came");
			return s;
		}

		/// <summary>
		/// Answers x with 10 * x; for 2 it sends a partial reply of 1 first.
		/// </summary>
		static void _Answer(IRequestContext cx, IMessage m)
		{
			int x = ((Ping)m).X;
			if (x == 2)
				cx.SendResponse(new Ping { X = 1 }, false);
			cx.SendResponse(new Ping { X = 10 * x });
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RequestsGetTheirRepliesOverOneConnection(bool syncwrites)
		{
			using (var j = new Joined(syncwrites, _Answer)) {
				Assert.Equal(10, _Sync(j.Client, 1));

				var got = new BlockingCollection<string>();
				// The callback receives the partial 1 and then the final 20, in that order.
				j.Client.SendRequest(new Ping { X = 2 }, (m, isFinal) => got.Add(((Ping)m).X + (isFinal ? " final" : " partial")));
				Assert.Equal("1 partial", _Take(got));
				Assert.Equal("20 final", _Take(got));

				// A request sent without a callback gets its reply through UnhandledMessage, with
				// 3 giving 30, and a response the server sends unasked arrives there too.
				j.Client.UnhandledMessage += (m, isFinal) => got.Add("unhandled " + ((Ping)m).X);
				j.Client.SendRequest(new Ping { X = 3 });
				Assert.Equal("unhandled 30", _Take(got));
				j.Server.SendUnsolicitedResponse(new Ping { X = 4 });
				Assert.Equal("unhandled 4", _Take(got));
			}
		}

		[Fact]
		public void AHandlersExceptionIsLoggedAndTheServerGoesOn()
		{
			string logged = Samples.Logged(() => {
				using (var j = new Joined(false, (cx, m) => {
					// A second final reply on one context is refused.
					cx.SendResponse(m);
					if (((Ping)m).X == 5)
						cx.SendResponse(m);
				})) {
					// The handler throws on 5 after its first reply has already reached the
					// client, and request 6 still gets its reply, so the server keeps going.
					Assert.Equal(5, _Sync(j.Client, 5));
					Assert.Equal(6, _Sync(j.Client, 6));
				}
			});
			// The logged line carries the message's type name and the exception's text.
			Assert.Contains("ERROR: Error processing message of type: Messaging.Tests.Ping:\nSystem.InvalidOperationException: can't send multiple final", logged);
		}

		[Fact]
		public void CloseTellsTheContextsStillOpen()
		{
			var died = new BlockingCollection<int>();
			var opened = new ManualResetEventSlim();
			using (var j = new Joined(false, (cx, m) => {
				int x = ((Ping)m).X;
				// Died is hooked on every context. Request 1 gets its final reply, while request 2
				// is left open.
				cx.Died += _ => died.Add(x);
				if (x == 1)
					cx.SendResponse(m);
				else
					opened.Set();
			})) {
				_Sync(j.Client, 1);
				j.Client.SendRequest(new Ping { X = 2 }, (m, isFinal) => { });
				// Close is called only after the handler for 2 has run, so its context is known to
				// exist.
				Assert.True(opened.Wait(10000));
				j.Server.Close();
				// Only the context still open, for 2, is told, and Close has raised Died by the
				// time it returns.
				Assert.Equal(new[] { 2 }, died.ToArray());
			}
		}

		/// <summary>
		/// An encoder whose EncodeRequest takes half a second.
		/// </summary>
		sealed class SlowEncoder : IMessageEncoder
		{
			public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
			public volatile bool Ended;

			public void EncodeRequest(IMessage m, int requestId)
			{
				Entered.Set();
				// The half second keeps a write in progress long enough for
				// StopDispatchingMessages to run into it.
				Thread.Sleep(500);
				Ended = true;
			}

			public void EncodeResponse(IMessage m, bool isFinal, int requestId) { }
			public void EncodeMessage(IMessage m) { }
			public void Close() { }
		}

		[Fact]
		public void StopDispatchingMessagesWithWaitWaitsForTheWriteInProgress()
		{
			var enc = new SlowEncoder();
			// A null decoder is enough because this client never reads.
			var client = new MessageClient(null, enc);
			client.SendRequest(new Ping());
			Assert.True(enc.Entered.Wait(10000));
			// Stopping begins only once the write has started, so waiting for that write is what
			// gets tested.
			client.StopDispatchingMessages(true);
			// Ended is volatile so that this thread sees the value set on the encoder's thread. It
			// is true here because StopDispatchingMessages(true) returned only after the write had
			// finished.
			Assert.True(enc.Ended);
			client.Dispose();
		}

		[Fact]
		public void AWriteFailureReachesWriteFailure()
		{
			var ms = new MemoryStream();
			var client = new MessageClient(null, new PELRAVIAMessageEncoder(new PELRAVIA.BinaryWriter(ms)));
			var failures = new BlockingCollection<Exception>();
			client.WriteFailure += failures.Add;
			// Writing to the closed MemoryStream throws ObjectDisposedException, and SendRequest
			// passes that to WriteFailure instead of throwing it to its caller.
			ms.Close();

			client.SendRequest(new Ping());
			Exception e;
			// The failure may arrive on another thread, so it is collected and waited for.
			Assert.True(failures.TryTake(out e, 10000));
			Assert.IsType<ObjectDisposedException>(e);
			client.Dispose();
		}
	}
}
