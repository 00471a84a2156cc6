/*
 * Turns values read from a PELRAVIA reader into message objects. DecodeCommon skips top-level
 * entries until it finds an element list whose name MessageTypeManager resolves. DecodeOneMessage
 * then fills that message field by field, recursing into nested element lists for sub-messages,
 * and every level reads from the one shared reader. Fields the message rejects are dropped, and
 * the reserved names __requestId and __nonFinal come back as out values instead of being set. The
 * three public Decode methods differ only in which of those values they return.
 */
using System;
using Base;

namespace Messaging {
  public class PELRAVIAMessageDecoder : IMessageDecoder {
    private PELRAVIA.IReader _r;

    /// <param name="reader">an PELRAVIA Reader (can be Text or Binary)</param>
    public PELRAVIAMessageDecoder(PELRAVIA.IReader reader) {
      _r = reader;
    }

    private void DecodeOneMessage(IMessage m, out int requestId, out bool isFinal) {
      requestId = 0;
      isFinal = true;
      while(_r.ReadUntilMarker()) {
        switch(_r.DataType) {
        case PELRAVIA.DataType.ElementList:
          int sub_id;
          bool sub_final;
          // A name such as items:Item splits at the first colon into field items and type Item;
          // any further colons stay in the type name.
          int colon = _r.Name.IndexOf(':');
          if(colon == -1) {
            /* Since it has no type certain, decode it as MessageType_t1
             and let it decode itself to be type t2 if it can.          */
            IMessage sub = null;
            try {
              sub = m.MakeObjectField(_r.Name);
            } catch(UnknownFieldException) {
              // When m has no such field, Mark and the empty loop consume the nested list's
              // entries without decoding them; break leaves only the switch, so decoding of m goes
              // on with its next entry.
              _r.Mark();
              /* If we didn't find the type, continue to the next message */
              while(_r.ReadUntilMarker()) ;
              break;
            }
            _r.Mark();
            DecodeOneMessage(sub, out sub_id, out sub_final);
          } else {
            // type:field
            string field = _r.Name.Substring(0, colon);
            string type = _r.Name.Substring(colon + 1);
            IMessage sub = MessageTypeManager.GetInstance(type);
            if(sub != null) {
              _r.Mark();
              DecodeOneMessage(sub, out sub_id, out sub_final);
              // The sub-message is decoded before SetField, so its entries are consumed even when
              // m rejects the field and the sub-message is dropped; its own request id and final
              // flag are discarded.
              try {
                m.SetField(field, sub);
              } catch(UnknownFieldException) {
              }
            } else {
              /* If we didn't find the type, continue to the next message */
              Log.WriteError("Couldn't create message of type: " + _r.Name);
              _r.Mark();
              while(_r.ReadUntilMarker()) ;
            }
          }
          break;
        case PELRAVIA.DataType.Boolean:
          // The reserved name marks a non-final response by its presence alone: isFinal becomes
          // false whatever Boolean value follows, and nothing is set on m.
          if(_r.Name == "__nonFinal") {
            isFinal = false;
          } else {
            try {
              m.SetField(_r.Name, _r.Boolean);
            } catch(UnknownFieldException) {
            }
          }
          break;
        case PELRAVIA.DataType.Double:
          try {
            m.SetField(_r.Name, _r.Double);
          } catch(UnknownFieldException) {
          }
          break;
        case PELRAVIA.DataType.Guid:
          try {
            m.SetField(_r.Name, _r.Guid);
          } catch(UnknownFieldException) {
          }
          break;
        case PELRAVIA.DataType.Int32:
          if(_r.Name == "__requestId")
            requestId = _r.Int32;
          else {
            try {
              m.SetField(_r.Name, _r.Int32);
            } catch(UnknownFieldException) {
            }
          }
          break;
        case PELRAVIA.DataType.Int64:
          try {
            m.SetField(_r.Name, _r.Int64);
          } catch(UnknownFieldException) {
          }
          break;
        case PELRAVIA.DataType.String:
          try {
            m.SetField(_r.Name, _r.String);
          } catch(UnknownFieldException) {
          }
          break;
        case PELRAVIA.DataType.ByteStream:
          try {
            m.SetField(_r.Name, _r.Bytes);
          } catch(UnknownFieldException) {
          }
          break;
        case PELRAVIA.DataType.Sooid:
          try {
            m.SetField(_r.Name, _r.Sooid);
          } catch(UnknownFieldException) {
          }
          break;
        }
      }
    }

    private IMessage DecodeCommon(out int requestId, out bool isFinal) {
      requestId = 0;
      isFinal = true;
      while(_r.Read()) {
        switch(_r.DataType) {
        case PELRAVIA.DataType.ElementList:
          // Mark comes before the type lookup so that, for an unknown type, draining with
          // ReadUntilMarker skips that element's contents and the loop tries the next top-level
          // entry; non-list entries here are passed over, and null comes back if the reader ends
          // first.
          _r.Mark();
          IMessage m = MessageTypeManager.GetInstance(_r.Name);
          if(m == null) {
            Log.WriteWarning(string.Format("Invalid Type while decoding message: {0}", _r.Name));
            while(_r.ReadUntilMarker()) ;
            continue;
          }
          DecodeOneMessage(m, out requestId, out isFinal);
          return m;
        }
      }
      return null;
    }

    public IMessage DecodeResponse(out int requestId, out bool isFinal) {
      return DecodeCommon(out requestId, out isFinal);
    }

    public IMessage DecodeRequest(out int requestId) {
      bool isFinal;
      return DecodeCommon(out requestId, out isFinal);
    }

    public IMessage DecodeMessage() {
      bool isFinal;
      int requestId;
      return DecodeCommon(out requestId, out isFinal);
    }
  }
}
