/*
 * Runs an echo round trip inside one process. A listener on a free loopback port gives its first
 * connection to a MessageServer on a background thread, and that server answers each request with
 * a clone renamed Echo. The main thread connects a MessageClient and runs its DispatchMessages
 * loop on a second background thread. It then prints the reply to one Say request per argument.
 * Both ends wrap a single NetworkStream in a PELRAVIA binary reader and writer, so each stream
 * carries both directions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Messaging;

/// <summary>
/// A request and its reply over a loopback connection: a MessageServer echoes each request's text
/// back, and a MessageClient sends one request for each command-line argument.
/// </summary>
class Program
{
	static IMessageDecoder _Decoder(NetworkStream s)
	{
		return new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(s));
	}

	static IMessageEncoder _Encoder(NetworkStream s)
	{
		return new PELRAVIAMessageEncoder(new PELRAVIA.BinaryWriter(s));
	}

	static int Main(string[] args)
	{
		Base.Log.IsLoggingToConsole = true;

		// Port 0 lets the system choose a free port, and the client reads that port back from
		// LocalEndpoint.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var serverThread = new Thread(() =>
		{
			var s = listener.AcceptTcpClient().GetStream();
			var server = new MessageServer(_Decoder(s), _Encoder(s));
			server.DispatchRequest += (cx, m) =>
			{
				// The clone keeps every field of the request, so the reply carries the same text
				// under a new type name.
				var reply = (DynamicMessage)m.Clone();
				reply.MessageTypeName = "Echo";
				cx.SendResponse(reply);
			};
			server.DispatchRequests();
		});
		// Background threads let the process exit when Main returns, even though both loops are
		// still blocked reading.
		serverThread.IsBackground = true;
		serverThread.Start();

		var connection = new TcpClient();
		connection.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
		var cs = connection.GetStream();
		using (var client = new MessageClient(_Decoder(cs), _Encoder(cs)))
		{
			// The client's dispatch loop starts before any request is sent.
			var dispatchThread = new Thread(client.DispatchMessages);
			dispatchThread.IsBackground = true;
			dispatchThread.Start();

			foreach (var text in args)
			{
				var request = new DynamicMessage { MessageTypeName = "Say" };
				request.SetField("text", text);
				Console.WriteLine(StringMessageWriter.MessageToString(client.SendSyncRequest(request)));
			}
		}
		return 0;
	}
}
