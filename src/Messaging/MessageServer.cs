/*
 * Reads requests from a decoder in a loop, hands each one to the DispatchRequest subscribers
 * together with a new per-request context, and sends responses through a write helper built around
 * the encoder. DispatchRequests runs until Stop sets the shared flag. Close raises Died, which
 * makes each context still waiting on the server raise its own Died. It then stops the loop and
 * closes the encoder and write helper. Every context of one server shares that server's write
 * helper.
 */
using System;
using Base;

namespace Messaging
{
	public delegate void MessageServerDiedDelegate();

	public delegate void MessageDispatchCallback(IRequestContext md, IMessage m);
	
        public class MessageServer : IDisposable
        {

	        private bool _closed=false;
	        private bool _stop=false;

	        object _lock=new object();

	        public MessageServer(IMessageDecoder dec, IMessageEncoder enc, bool syncwrites)
	        {
		        _dec=dec;
		        _enc=enc;
		        // The helper is started here and stopped in Close, so responses can be queued as
		        // soon as construction ends.
		        _writethread=new MessageWriteHelper(enc, syncwrites,new TimeSpan(0,0,0,0,200));

		        _writethread.Start();	
	        }

            public MessageServer(IMessageDecoder dec, IMessageEncoder enc)
            : this(dec,enc,false)
            {
            }




		
	        private event MessageServerDiedDelegate Died;
		
	        public void Close()
	        {
		        lock(_lock)
		        {
			        // Makes repeated calls, such as Dispose after Close, do nothing.
			        if (_closed)
				        return;

			        _closed=true;

			        // Died fires before the encoder closes, so context handlers run while the
			        // server is still under this lock.
			        if (Died!=null)
				        Died();

			        this.Stop();

			        // Each close is wrapped separately, so a throwing encoder still lets the write
			        // helper stop.
			        try
			        {
				        _enc.Close();
			        }
			        catch {}
        			
			        try
			        {
				        _writethread.Stop();
			        }
			        catch {}
		        }
	        }

	        public void Dispose()
	        {
		        Close();
	        }
		
		
		
		
	        #region worker thread

	        private IMessageDecoder _dec;
	        private IMessageEncoder _enc;
	        private MessageWriteHelper _writethread;
	        public event MessageDispatchCallback DispatchRequest;



            /// <summary>
            /// Tags every response with one request id, and turns the server's Died into its own
            /// Died until a final response is sent.
            /// </summary>
            public class RequestContext : IRequestContext
	        {
		        private int _requestid;
		        private MessageServer _server;
		        private bool _sentfinal=false;


		        public event RequestContextDiedDelegate Died;


		        public RequestContext(MessageServer server, int requestid)
		        {

			        _requestid=requestid;
			        _server=server;

			        _server.Died+=new MessageServerDiedDelegate(_server_Died);
		        }

		        private void _server_Died()
		        {
			        _server.Died-= new MessageServerDiedDelegate(_server_Died);

			        if (Died!=null)
				        Died(this);
		        }

		        public void SendResponse(IMessage m, bool isFinal)
		        {
			        // Validation runs first, so an invalid message throws before the context is
			        // marked final and nothing is written.
			        m.Validate(m.MessageTypeName);
			        if (isFinal)
			        {
				        // At most one final response per context; a second one throws before
				        // anything is written.
				        if (_sentfinal)
					        throw new InvalidOperationException("can't send multiple final requests on same rcx");
        				
				        // After the final response the context no longer reports server death.
				        _server.Died-= new MessageServerDiedDelegate(_server_Died);

				        _sentfinal=true;
			        }

			        // The trace is written after the hand-off, and is skipped when
			        // MessageHelper.IsMuted is true.
			        _server._writethread.WriteResponse(m, isFinal, _requestid);
			        if (!MessageHelper.IsMuted(m))
				        Log.WriteTrace("SENT "+ StringMessageWriter.MessageToStringForLog(m));
		        }
		        public void SendResponse(IMessage m)
		        {
			        SendResponse(m, true);
		        }
	        }

	        /// <summary>
	        /// Each request gets a fresh context; with no subscriber the request is dropped
	        /// unanswered.
	        /// </summary>
	        private void _DispatchRequest(IMessage m, int requestId)
	        {

		        MessageServer.RequestContext rcx=new RequestContext(this, requestId);


		        if (DispatchRequest!=null)
		        {
			        DispatchRequest(rcx, m);
		        }

	        }

	        public void Stop()
	        {
		        _stop=true;
	        }

	        public void DispatchRequests()
	        {
		        // The flag is reset on entry, so a Stop called earlier does not stop this loop. It
		        // is checked once per pass, after DecodeRequest returns.
		        this._stop=false;
		        while (!_stop)
		        {
			        int requestId;
			        IMessage m;
        				
			        m=_dec.DecodeRequest(out requestId);

			        // A null decode is skipped and the loop reads again.
			        if (m==null)
				        continue;
        			
			        try
			        {
				        if (!MessageHelper.IsMuted(m))
					        Log.WriteTrace("GOT "+StringMessageWriter.MessageToStringForLog(m));
				        _DispatchRequest(m, requestId);
			        }
			        catch (Exception ex)
			        {
				        Log.WriteError("Error processing message of type: "+m.MessageTypeName+":\n"+ex.ToString());
			        }
        			
		        }	
	        }

	        public void SendUnsolicitedResponse(IMessage m)
	        {
		        // Sent as final with request id 0 and no context.
		        this._writethread.WriteResponse(m, true, 0);
	        }

	        #endregion

        }
}
