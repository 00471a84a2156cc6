/*
 * Writes messages as XML in the layout XmlMessageDecoder reads. A <messages> root is opened by the
 * writer's constructor and closed by Close, each encode call writes one <message> element, and
 * each field becomes one child element whose attribute names the value's type. XmlMessageEncoder
 * only brackets each Serialize call with BeginMessage and EndMessage. XmlMessageWriter does all
 * the formatting through one XmlTextWriter with single-quoted attributes. Close must come after
 * the last message so the root is ended.
 */
using System;
using System.IO;
using System.Text;

namespace Messaging {
    public class XmlMessageEncoder : IMessageEncoder {

        XmlMessageWriter _w;

        #region constructors

        public XmlMessageEncoder(Stream s) {
            _w = new XmlMessageWriter(s);
        }

        public XmlMessageEncoder(Stream s, Encoding e) {
            _w = new XmlMessageWriter(s, e);
        }

        public XmlMessageEncoder(TextWriter w) {
            _w = new XmlMessageWriter(w);
        }
        #endregion

        #region IMessageEncoder Members

        public void EncodeResponse(IMessage m, bool isFinal, int requestId) {
            _w.BeginMessage(m.MessageTypeName, isFinal, requestId);
            m.Serialize(_w);
            _w.EndMessage();
        }

        public void EncodeRequest(IMessage m, int requestId) {
            // Requests and plain messages are written as final, and a request id of 0 is omitted,
            // so EncodeMessage produces only the type attribute.
            _w.BeginMessage(m.MessageTypeName, true, requestId);
            m.Serialize(_w);
            _w.EndMessage();
        }

        public void EncodeMessage(IMessage m) {
            _w.BeginMessage(m.MessageTypeName, true, 0);
            m.Serialize(_w);
            _w.EndMessage();
        }

        #endregion

        #region IDisposable Members

        public void Close() {
            _w.Close();
        }
        #endregion
    }

    /// <summary>
    /// Holds one XmlTextWriter for the whole stream; BeginMessage and EndMessage must be paired
    /// around each message's fields.
    /// </summary>
    public class XmlMessageWriter : IMessageWriter {

        System.Xml.XmlTextWriter _xw;

        #region constructors
        public XmlMessageWriter(Stream s) {
            // The Stream constructor without an encoding always writes UTF-8.
            _xw = new System.Xml.XmlTextWriter(s, UTF8Encoding.UTF8);
            _xw.QuoteChar = '\'';

            this._xw.WriteStartElement("messages");
        }

        public XmlMessageWriter(Stream s, Encoding e) {
            _xw = new System.Xml.XmlTextWriter(s, e);
            _xw.QuoteChar = '\'';

            this._xw.WriteStartElement("messages");
        }

        public XmlMessageWriter(TextWriter w) {

            _xw = new System.Xml.XmlTextWriter(w);
            _xw.QuoteChar = '\'';

            this._xw.WriteStartElement("messages");
        }
        #endregion

        #region utilities
        internal void BeginMessage(string typename, bool isFinal, int requestId) {
            _xw.WriteStartElement("message");
            _xw.WriteAttributeString("type", typename);

            if (!isFinal) {
                _xw.WriteAttributeString("nonfinal", "true");
            }

            // 0 is left out because the decoder reads a missing requestid as 0.
            if (requestId != 0) {
                _xw.WriteAttributeString("requestid", requestId.ToString());
            }
        }

        /// <summary>
        /// Arrays write nothing of their own, so each item written between BeginArray and EndArray
        /// becomes a sibling element, and the decoder passes each one to SetField in turn.
        /// </summary>
        public void BeginArray(string name) {
        }

        public void EndArray(string name) {
        }

        public void Close() {
            this._xw.WriteEndElement();
            this._xw.Close();
        }

        internal void EndMessage() {
            this._xw.WriteEndElement();
            // Flushing after every message pushes it to the underlying writer at once, rather than
            // when the buffer fills or on Close.
            this._xw.Flush();
        }
        #endregion

        #region IMessageWriter Members

        public void WriteField(string name, int value) {
            this._xw.WriteStartElement(name);
            this._xw.WriteAttributeString("integer", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this._xw.WriteEndElement();
        }

        /// <summary>
        /// Keeps ASCII letters, digits and whitespace and turns every other character into a
        /// decimal character reference; for example, "a&lt;b" becomes "a&amp;#60;b".
        /// </summary>
        private static string _Escape(string s) {

            StringBuilder ret = new StringBuilder();

            foreach (char c in s) {
                if ((c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z')
                    || (char.IsWhiteSpace(c))
                    || (c >= '0' && c <= '9')) {
                    ret.Append(c);
                } else {
                    ret.Append("&#");
                    ret.Append((int)c);
                    ret.Append(";");
                }
            }

            return ret.ToString();
        }

        private static void _WriteElementString(System.Xml.XmlWriter xw, string name, string val) {
            xw.WriteStartElement(name);
            // Written raw so the references from _Escape reach the output as they are, instead of
            // having their ampersands escaped again.
            xw.WriteRaw(_Escape(val));
            xw.WriteEndElement();
        }

        public void WriteField(string name, string value) {
            _WriteElementString(this._xw, name, value);
        }

        public void WriteField(string name, double value) {
            this._xw.WriteStartElement(name);
            // The number is formatted in the invariant culture, which the decoder parses.
            this._xw.WriteAttributeString("real", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this._xw.WriteEndElement();
        }

        public void WriteField(string name, byte[] value) {
            this._xw.WriteStartElement(name);
            // The binary marker plus Base64 text lets the decoder tell bytes from a string; an
            // empty array writes no text, which the decoder reads as an empty array.
            this._xw.WriteAttributeString("binary", "true");
            this._xw.WriteString(Convert.ToBase64String(value));
            this._xw.WriteEndElement();
        }

        public void WriteField(string name, bool value) {
            this._xw.WriteStartElement(name);
            // bool.ToString gives True or False, which bool.Parse in the decoder accepts.
            this._xw.WriteAttributeString("boolean", value.ToString());
            this._xw.WriteEndElement();
        }

        public void WriteField(string name, Sooid value) {
            this._xw.WriteStartElement(name);
            this._xw.WriteAttributeString("sooid", value.ToString());
            this._xw.WriteEndElement();
        }
        public void WriteField(string name, Guid value) {
            this._xw.WriteStartElement(name);
            // Guid.ToString gives the hyphenated 36-character form.
            this._xw.WriteAttributeString("guid", value.ToString());
            this._xw.WriteEndElement();
        }
        public void WriteField(string name, long value) {
            this._xw.WriteStartElement(name);
            this._xw.WriteAttributeString("integer64", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this._xw.WriteEndElement();
        }

        public void WriteObject(string name, IMessage value) {
            this._xw.WriteStartElement(name);
            // object='true' makes the decoder call MakeObjectField for this element, whereas
            // WriteMessage records the type name so the decoder can create that message type.
            this._xw.WriteAttributeString("object", "true");
            value.Serialize(this);

            this._xw.WriteEndElement();
        }
        public void WriteMessage(string name, IMessage value) {
            this._xw.WriteStartElement(name);
            this._xw.WriteAttributeString("messagetype", value.MessageTypeName);
            value.Serialize(this);

            this._xw.WriteEndElement();
        }

        #endregion
    }
}
