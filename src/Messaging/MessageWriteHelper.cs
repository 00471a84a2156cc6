using System;
using System.Threading;
using System.Net.Sockets;
using System.IO;

namespace Messaging 
{

	public class MessageWriteHelper : IDisposable
	{
		// subscription to this might have weird locking, due to the way
		// its invoked below
		public event MessageWriteFailure Failure;
		Thread _t;
		bool _stop;
		object _lock = new object();
		IMessageEncoder _enc;
		bool _syncwrites;
		MessagingWorkQueue<_Message> _q = new MessagingWorkQueue<_Message>();
		struct _Message {
			public bool IsRequest;
			public IMessage Message;
			public bool IsFinal;
			public int RequestId;
		}

		TimeSpan? _span = null;

		/// <summary>
		/// towait limits each queue wait so the writer loop checks the stop flag at least that
		/// often.
		/// </summary>
		public MessageWriteHelper(IMessageEncoder enc, bool syncwrites, TimeSpan towait)
		{
			_span = towait;
			_syncwrites = syncwrites;
			_enc = enc;
		}

		public void WriteRequest(IMessage m, int requestId)
		{
			// Without a writer thread, as in sync mode, encoding happens on the caller's thread.
			if (_t != null) {
				_q.Enqueue(new _Message {
					IsRequest = true,
					RequestId = requestId,
					Message = m,
				});
			}
			else {
				_enc.EncodeRequest(m, requestId);
			}
		}

		public void WriteResponse(IMessage m, bool isFinal, int requestId)
		{
			if (_t != null) {
				_q.Enqueue(new _Message {
					IsRequest = false,
					IsFinal = isFinal,
					RequestId = requestId,
					Message = m
				});
			}
			else {
				_enc.EncodeResponse(m, isFinal, requestId);
			}
		}

		public void Start()
		{
			lock (_lock) {
				if (!_syncwrites) {
					if (_t != null)
						throw new InvalidOperationException();
					// The stop flag is cleared before the thread starts, so a Stop that comes
					// before the thread first runs is kept. The thread is given a 256 KB stack and
					// runs in the background, so it does not keep the process alive.
					_stop = false;
					_t = new Thread(_Go, 4096*64);
					_t.IsBackground = true;
					_t.Start();
				}
			}
		}

		void _Go()
		{
			var msg = new _Message();

			// A timed-out dequeue only returns to the stop check; when the stop flag is set,
			// queued messages that have not been written are left unwritten.
			while (!_stop) {
				bool gotmsg = true;
				if (!_span.HasValue)
				{
					_q.Dequeue(out msg);
				}
				else
				{
					if (!_q.Dequeue(out msg, _span.Value))
						gotmsg = false;
				}
				if (gotmsg)
				{
					try
					{
						if (msg.IsRequest)
							_enc.EncodeRequest(msg.Message, msg.RequestId);
						else
							_enc.EncodeResponse(msg.Message, msg.IsFinal, msg.RequestId);
					}
					catch (SocketException se)
					{
						if (Failure != null)
							Failure(se);
					}
					catch (IOException ie)
					{
						if (Failure != null)
							Failure(ie);
					}
					catch (ObjectDisposedException oe)
					{
						if (Failure != null)
							Failure(oe);
					}
					catch (NotSupportedException ne)
					{
						if (Failure != null)
							Failure(ne);
					}
					catch (Exception e)
					{
						// this should never happen
						try
						{
							Base.Log.WriteWarning("Message: --------------------------\n"+StringMessageWriter.MessageToStringForLog(msg.Message) + "\n-----------------------------------------------");
						}
						catch { }
						Base.Log.WriteWarning("Error Writing message to socket: " + e);
						if (Failure != null)
							Failure(e);
						// Any other exception ends the writer thread for good after it is
						// reported.
						break;
					}
				}
			}
		}

		public void Stop()
		{
			Stop(false);
		}

		public void Stop(bool wait)
		{
			Thread t = null;
			lock (_lock) {
				_stop = true;
				// Only the mode without sync writes starts a thread; it is taken and cleared here
				// so Join can wait for it.
				if (!_syncwrites) {
					t = _t;
					_t = null;
				}
			}
			if (wait && _span.HasValue) {
				if (t != null)
					t.Join();
			}
		}

		public void Dispose()
		{
			Stop(false);
		}


	}
}
