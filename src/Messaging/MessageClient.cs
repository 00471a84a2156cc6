/*
 * Sends requests through a write helper and matches decoded responses back to callbacks by request
 * id. A callback is registered under a fresh id, starting at 1, before its message is queued.
 * DispatchMessages, looping on its own thread, looks up each response's id, invokes the matching
 * callback and drops it after the final response. Requests sent without a callback use id 0, so
 * their responses go to UnhandledMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Messaging
{
	public class MessageClient : IDisposable, IMessageClient
	{
		public event MessageWriteFailure WriteFailure;
		bool _isdisposed;

		public event MessageResponseCallback UnhandledMessage;

		IMessageDecoder _dec;
		IMessageEncoder _enc;
		bool _stop;
		MessageWriteHelper _writethread;
		public MessageClient(IMessageDecoder dec, IMessageEncoder enc) : this(dec, enc, false)
		{
		}

		private object _lock = new object();
		private int _responseId = 1;
		private Dictionary<int, MessageResponseCallback> _pendingResponses = new Dictionary<int, MessageResponseCallback>();


		public MessageClient(IMessageDecoder dec, IMessageEncoder enc, bool syncwrites)
		{
			_dec = dec;
			_enc = enc;
			// The 200 ms timeout lets the writer thread recheck its stop flag at least that often,
			// and it makes Stop(true) wait for the thread to exit.
			_writethread = new MessageWriteHelper(enc, syncwrites, new TimeSpan(0,0,0,0,200));
			_writethread.Failure += _writethread_Failure;
			_writethread.Start();
		}

		void _writethread_Failure(Exception e)
		{
			if (WriteFailure != null)
				WriteFailure(e);
		}

		public void SendRequest(IMessage m)
		{
			m.Validate(m.MessageTypeName);

			// With synchronous writes the encoder runs on the caller's thread, and this lock keeps
			// concurrent senders from interleaving.
			lock (_enc) {
				_writethread.WriteRequest(m, 0);
			}

			if (!MessageHelper.IsMuted(m))
				Base.Log.WriteTrace("SENT " + StringMessageWriter.MessageToStringForLog(m));
		}

		public void SendRequest<T>(IMessage m, Action<T> cb) where T : class,IMessage
		{
			SendRequest(m, (mm, isf) => cb(mm as T));
		}

		public void SendRequest(IMessage m, MessageResponseCallback cb)
		{
			m.Validate(m.MessageTypeName);
			int respid;
			lock (_lock)
			{
				respid = _responseId++;
				{
					// When a SynchronizationContext is captured, the callback runs via Post on
					// that context rather than on the dispatch thread.
					var context = SynchronizationContext.Current;
					if (context == null)
						_pendingResponses[respid] = cb;
					else
						_pendingResponses[respid] = (mm, isf) => context.Post(_ => cb(mm, isf), null);
				}
			}

			lock (_enc)
			{
				_writethread.WriteRequest(m, respid);
			}

			if (!MessageHelper.IsMuted(m))
				Base.Log.WriteTrace("SENT " + StringMessageWriter.MessageToStringForLog(m));

		}

		public void StopDispatchingMessages(bool wait)
		{
			_stop = true;
			_writethread.Stop(wait);
		}

		public void StopDispatchingMessages()
		{
			StopDispatchingMessages(false);
		}

		public void DispatchMessages()
		{
			_stop = false;
			int respid;
			bool isfinalresponse;
			while (!_stop) {
				var m = _dec.DecodeResponse(out respid, out isfinalresponse);
				// A null decode ends dispatching. StopDispatchingMessages also ends it, by setting
				// the stop flag between messages.
				if (m == null)
					return;
				if (!MessageHelper.IsMuted(m))
					Base.Log.WriteTrace("GOT " + StringMessageWriter.MessageToStringForLog(m));

				MessageResponseCallback cb;
				bool foundcb;
				lock (_lock) {
					foundcb = _pendingResponses.TryGetValue(respid, out cb);
				}
				if (foundcb) {
					cb(m, isfinalresponse);
					// Non-final responses leave the callback registered, so one request can
					// receive several responses.
					if (isfinalresponse) {
						lock (_lock) {
							_pendingResponses.Remove(respid);
						}
					}
				} else {
					if (UnhandledMessage != null)
						UnhandledMessage(m, true);
				}
			}
		}

		public IMessage SendSyncRequest(IMessage m)
		{
			var are = new AutoResetEvent(false);
			IMessage ret = null;

			m.Validate("");

			// Requires DispatchMessages to be running on another thread. Only the final response
			// releases the wait, and that response is the one returned.
			SendRequest(m, (IMessage mp, bool isFinal) => {
				if (isFinal) {
					ret = mp;
					are.Set();
				}
			});

			are.WaitOne();
			are.Dispose();
			return ret;
		}

		public void Dispose()
		{
			lock (_lock) {
				if (_isdisposed)
					return;
				_isdisposed = true;
				StopDispatchingMessages();
			}
		}


	}
}
