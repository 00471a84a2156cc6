using System;

namespace Messaging
{
    /// <summary>
    /// Gets request messages to send to this endpoint and deserizlies a response
    /// will call back with IMessage object, null == server died or sent invlaid data
    /// handles syncrhonization and matching possible async responses with requests
    /// with multiplexing encoders
    /// </summary>
    public interface IMessageClient
    {
        /// <summary>
        /// The overload without a callback takes no response handler.
        /// </summary>
        void SendRequest(IMessage m);
        /// <summary>
        /// The callback gets the response as T; the constraint restricts T to reference types that
        /// implement IMessage.
        /// </summary>
        void SendRequest<T>(IMessage m, Action<T> cb) where T : class, IMessage;
        void SendRequest(IMessage m, MessageResponseCallback cb);
    }


    public interface IMessageEncoder
    {
        /// <summary>
        /// The request id pairs this reply with its request; 0 is used for unsolicited replies.
        /// </summary>
        void EncodeResponse(IMessage m, bool isFinal, int requestId);
        void EncodeRequest(IMessage m, int requestId);
        void EncodeMessage(IMessage m);
        void Close();
    }
    public interface IMessageDecoder
    {
        /// <summary>
        /// May return null, which the server loop skips and reads again.
        /// </summary>
        IMessage DecodeRequest(out int requestId);
        IMessage DecodeResponse(out int requestId, out bool isFinal);
        IMessage DecodeMessage();
    }

    /// <summary>
    /// Called per reply; isFinal marks the last reply for that request.
    /// </summary>
    public delegate void MessageResponseCallback(IMessage m, bool isFinal);

    /// <summary>
    /// A message implementing this interface controls its own log text.
    /// </summary>
    public interface ICustomLogMessage
    {
        string ToStringForLog();
    }

    /// <summary>
    /// A message implementing this interface is left out of the SENT and GOT trace.
    /// </summary>
    public interface IMutedMessage
    {
    }

    public interface IPrettyPrintMessage
    {
        string ToPrettyString();
    }
}
