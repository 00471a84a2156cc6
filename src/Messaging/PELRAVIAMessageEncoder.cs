/*
 * Writes a message by calling BeginMessage with its type name, final flag and request id, letting
 * the message serialize its own fields, then calling EndMessage. Requests are sent non-final, and
 * plain messages final with request id 0.
 */
namespace Messaging {
  public class PELRAVIAMessageEncoder : IMessageEncoder {
    private PELRAVIAMessageWriter _w;

    /// <param name="w">an PELRAVIA Writer (Text or Binary)</param>
    public PELRAVIAMessageEncoder(PELRAVIA.IWriter w) {
      _w = new PELRAVIAMessageWriter(w);
    }

    public void EncodeResponse(IMessage m, bool isFinal, int requestId) {
      _w.BeginMessage(m.MessageTypeName, isFinal, requestId);
      m.Serialize(_w);
      _w.EndMessage();
    }

    public void EncodeRequest(IMessage m, int requestId) {
      _w.BeginMessage(m.MessageTypeName, false, requestId);
      m.Serialize(_w);
      _w.EndMessage();
    }

    public void EncodeMessage(IMessage m) {
      _w.BeginMessage(m.MessageTypeName, true, 0);
      m.Serialize(_w);
      _w.EndMessage();
    }
    public void Close() { _w.Close(); }
  }
}
