/*
 * Decodes requests from a compact text stream in which every value starts with a one-character
 * type code and then either ends at a colon or carries a length prefix. DecodeRequest reads a
 * colon-terminated request id. It then expects the message marker 'm' and a length-prefixed type
 * name, which MessageTypeManager uses to create the instance, followed by fields up to 'e'.
 * _ReadObject and _ReadArray recurse into nested objects, messages and arrays, and every reader
 * pulls characters from the one shared TextReader. Only requests are supported; the other two
 * decode methods throw NotSupportedException. For example, "7:m4:Ping5:counti3:e" yields request
 * id 7 and a Ping message whose count field is the integer 3.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Messaging {
    public class JavascriptMessageDecoder : IMessageDecoder {

        /// <summary>
        /// The single reader that every helper advances; parsing is strictly sequential, with one
        /// character of lookahead through Peek.
        /// </summary>
        TextReader _r;

        /// <summary>
        /// Wraps the stream in a StreamReader with that class's default encoding.
        /// </summary>
        public JavascriptMessageDecoder(Stream s)
            : this(new StreamReader(s)) {
        }

        public JavascriptMessageDecoder(Stream s, Encoding e)
            : this(new StreamReader(s, e)) {
        }

        public JavascriptMessageDecoder(TextReader r) {
            _r = r;
        }

        #region IMessageDecoder Members

        public IMessage DecodeResponse(out int requestId, out bool isFinal) {
            throw new NotSupportedException();
        }

        public IMessage DecodeMessage() {
            throw new NotSupportedException();
        }

        public IMessage DecodeRequest(out int requestid) {

            // A negative Peek means end of input. That case is reported as request id -1 and a
            // null message rather than as an error, so a caller can stop cleanly between requests.
            if (_r.Peek() < 0) {
                requestid = -1;
                return null;
            }

            requestid = _ReadIntegerToColon();

            return _ReadMessage();
        }

        IMessage _ReadMessage() {

            // A message must start with 'm'; any other character, including a field type code, is
            // a format error.
            char c = _ReadChar();

            if (c != 'm') {
                throw new FormatException("expected 'm'");
            }

            // The length-prefixed type name picks the concrete message class, and its fields
            // follow immediately.
            IMessage ret = MessageTypeManager.GetInstance(_ReadPrefixedString());

            _ReadObject(ret);

            return ret;
        }

        void _ReadObject(IMessage instance) {

            while (true) {

                // The next character is only peeked because, unless it is the end marker, it is
                // the first digit of the field name's length prefix and must stay in the reader.
                char c = _PeekChar();

                if (c == 'e') {
                    _ReadChar();
                    break;
                }

                string fieldname = _ReadPrefixedString();

                IMessage subinstance;
                // Each field is a length-prefixed name followed by a one-character type code and
                // its value. For example, "5:counti3:" sets count to 3, and "4:flagbt" sets flag
                // to true.
                switch (_ReadChar()) {

                    case 'a':
                        _ReadArray(instance, fieldname);
                        break;

                    case 'o':
                        // The parent creates the nested object under fieldname, and it is then
                        // filled in place until its own 'e'.
                        _ReadObject(instance.MakeObjectField(fieldname));
                        break;

                    case 'g':
                        instance.SetField(fieldname, new Guid(_ReadPrefixedString()));
                        break;

                    case 'i':
                        instance.SetField(fieldname, _ReadIntegerToColon());
                        break;

                    case '6':
                        instance.SetField(fieldname, _ReadInteger64ToColon());
                        break;

                    case 'r':
                        instance.SetField(fieldname, _ReadRealToColon());
                        break;

                    case 's':
                        instance.SetField(fieldname, _ReadPrefixedString());
                        break;

                    case 'b':
                        // A boolean is the single character after 'b': 't' gives true and any
                        // other character gives false.
                        instance.SetField(fieldname, _ReadChar() == 't');
                        break;

                    case 'B':
                        instance.SetField(fieldname, Convert.FromBase64String(_ReadPrefixedString()));
                        break;

                    case 'S':
                        instance.SetField(fieldname, Sooid.Decode(_ReadPrefixedString()));
                        break;

                    case 'm':
                        // An embedded message carries its own type name, so it is created through
                        // MessageTypeManager and filled before being stored in the field.
                        subinstance = MessageTypeManager.GetInstance(_ReadPrefixedString());
                        _ReadObject(subinstance);
                        instance.SetField(fieldname, subinstance);
                        break;

                    default:
                        throw new FormatException("unknown cmd");
                }
            }
        }

        /// <summary>
        /// Array items carry no names: each is a type code and a value, and every item is passed to
        /// SetField or MakeObjectField under the array's field name. The closing 'e' is consumed
        /// here. There is no 'a' case, so an array directly inside an array falls to the
        /// unknown-command error.
        /// </summary>
        void _ReadArray(IMessage instance, string fieldname) {

            while (true) {

                IMessage subinstance;
                char c = _ReadChar();

                if (c == 'e') {
                    break;
                } else if (c == 'o') {
                    _ReadObject(instance.MakeObjectField(fieldname));
                } else if (c == 'g') {
                    instance.SetField(fieldname, new Guid(_ReadPrefixedString()));
                } else if (c == 'S') {
                    instance.SetField(fieldname, Sooid.Decode(_ReadPrefixedString()));
                } else if (c == 'i') {
                    instance.SetField(fieldname, _ReadIntegerToColon());
                } else if (c == '6') {
                    instance.SetField(fieldname, _ReadInteger64ToColon());
                } else if (c == 'r') {
                    instance.SetField(fieldname, _ReadRealToColon());
                } else if (c == 's') {
                    instance.SetField(fieldname, _ReadPrefixedString());
                } else if (c == 'b') {
                    instance.SetField(fieldname, _ReadChar() == 't');
                } else if (c == 'B') {
                    instance.SetField(fieldname, Convert.FromBase64String(_ReadPrefixedString()));
                } else if (c == 'm') {
                    subinstance = MessageTypeManager.GetInstance(_ReadPrefixedString());
                    _ReadObject(subinstance);
                    instance.SetField(fieldname, subinstance);
                } else {
                    throw new FormatException("unknown cmd");
                }
            }
        }

        /// <summary>
        /// Reads a length written as digits and a colon, then exactly that many characters. For
        /// example, "5:hello" returns "hello", and "0:" returns an empty string without reading
        /// further. The length counts characters from the TextReader, not bytes.
        /// </summary>
        string _ReadPrefixedString() {
            int l = _ReadIntegerToColon();
            if (l < 0) {
                throw new FormatException("negative length in readprefixedstring");
            }
            StringBuilder ret = new StringBuilder();
            // Capping the buffer at 4096 keeps a large declared length from being allocated all at
            // once; the loop reads chunks until the builder reaches the length.
            char[] buf = new char[Math.Min(l, 4096)];
            while (ret.Length < l) {
                int n = _r.Read(buf, 0, Math.Min(buf.Length, l - ret.Length));
                // A read of zero or less means the input ended before the declared length was
                // reached.
                if (n <= 0) {
                    throw new FormatException("early eof in readprefixedstring");
                }
                ret.Append(buf, 0, n);
            }
            return ret.ToString();
        }

        char _PeekChar() {
            int i = _r.Peek();
            if (i < 0) {
                throw new FormatException("early eof in peekchar");
            }
            return (char)i;
        }

        char _ReadChar() {
            int c = _r.Read();
            if (c < 0) {
                throw new FormatException("early eof in readchar");
            }
            return (char)c;
        }

        /// <summary>
        /// Collects characters up to the next colon and drops the colon; if input ends first,
        /// _ReadChar throws a FormatException.
        /// </summary>
        string _ReadToColon() {

            StringBuilder ret = new StringBuilder();

            while (true) {

                char c = _ReadChar();

                if (c == ':') {
                    break;
                }

                ret.Append(c);
            }

            return ret.ToString();
        }

        /// <summary>
        /// The 64-bit and 32-bit readers parse the same colon-terminated text with the invariant
        /// culture; a value outside the target type's range makes Parse throw.
        /// </summary>
        long _ReadInteger64ToColon() {
            return long.Parse(_ReadToColon(), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        int _ReadIntegerToColon() {
            return int.Parse(_ReadToColon(), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Also accepts an exponent, so "1.5E3:" gives 1500; the invariant culture makes the
        /// decimal separator a dot.
        /// </summary>
        double _ReadRealToColon() {
            return double.Parse(_ReadToColon(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }
        #endregion
    }

}
