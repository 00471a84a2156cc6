/*
 * Writes messages as a JavaScript array literal of constructor calls, such as [new
 * Message('Ping',{__requestid:7,count:3,}),], for script code to evaluate. The constructor opens
 * the array, and Close ends it and closes the writer, so Close must be called once after the last
 * message. Each encode call writes the type name and any request metadata, then has the message
 * serialize its fields through the nested JavascriptMessageWriter. That writer keeps a stack of
 * object and array contexts to decide whether a value needs a name: prefix. It wraps 64-bit
 * integers, reals, bytes, GUIDs and Sooid values in constructor calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Messaging {
    public class JavascriptMessageEncoder : IMessageEncoder {

        JavascriptMessageWriter _w;

        public JavascriptMessageEncoder(Stream s)
            : this(new StreamWriter(s)) {
        }

        public JavascriptMessageEncoder(Stream s, Encoding e)
            : this(new StreamWriter(s, e)) {
        }

        public JavascriptMessageEncoder(TextWriter w) {

            _w = new JavascriptMessageWriter(w);

            // Every message is written with a trailing comma, so the array opened here ends as
            // "...,]", which JavaScript array and object literals accept.
            _w.Write("[");
        }

        #region IMessageEncoder Members

        public void EncodeResponse(IMessage m, bool isfinal, int requestid) {
            // Responses add __isfinal and __requestid as the first properties, ahead of the
            // message's own fields written by Serialize.
            _w.Write("new Message('" + m.MessageTypeName + "',{__isfinal:" + (isfinal ? "true" : "false") + ", __requestid:" + requestid + ",");
            m.Serialize(_w);
            _w.Write("}),");
        }
        public void EncodeRequest(IMessage m, int requestid) {
            _w.Write("new Message('" + m.MessageTypeName + "',{__requestid:" + requestid + ",");
            m.Serialize(_w);
            _w.Write("}),");
        }
        public void EncodeMessage(IMessage m) {
            _w.Write("new Message('" + m.MessageTypeName + "',{");
            m.Serialize(_w);
            _w.Write("}),");
        }
        #endregion

        #region IDisposable Members

        public void Close() {
            _w.Write("]");
            _w.Close();
        }

        #endregion


        /// <summary>
        /// Formats each field as JavaScript source. The bottom stack entry is the object context of
        /// the outer message literal, pushed by the TextWriter constructor.
        /// </summary>
        class JavascriptMessageWriter : IMessageWriter {

            TextWriter _w;

            enum _State {
                Object,
                Array
            }

            /// <summary>
            /// The top entry says whether the current position is inside an object, where values
            /// are written as name:value, or inside an array, where the name is dropped.
            /// </summary>
            Stack<_State> _state = new Stack<_State>();

            public JavascriptMessageWriter(Stream s) {
                _w = new StreamWriter(s);
            }

            public JavascriptMessageWriter(Stream s, Encoding e) {
                _w = new StreamWriter(s, e);
            }

            public JavascriptMessageWriter(TextWriter w) {
                _w = w;
                _state.Push(_State.Object);
            }

            /// <summary>
            /// Produces a double-quoted JavaScript string literal, escaping the double quote, the
            /// backslash and the listed control characters. For example, the text a"b becomes
            /// "a\"b"; all other characters are written unchanged.
            /// </summary>
            public string _Escape(string s) {
                StringBuilder ret = new StringBuilder();
                foreach (var c in s) {

                    switch (c) {

                        case '\"': ret.Append("\\\""); break;

                        case '\\': ret.Append("\\\\"); break;

                        case '\b': ret.Append("\\b"); break;

                        case '\f': ret.Append("\\f"); break;

                        case '\n': ret.Append("\\n"); break;

                        case '\r': ret.Append("\\r"); break;

                        case '\t': ret.Append("\\t"); break;

                        case '\v': ret.Append("\\v"); break;

                        default:
                            ret.Append(c);
                            break;
                    }
                }

                return '\"' + ret.ToString() + '\"';
            }

            /// <summary>
            /// Writes name:[ and switches to array context, so the fields written until EndArray
            /// appear as bare comma-separated values.
            /// </summary>
            public void BeginArray(string name) {
                _w.Write(name + ":[");
                _state.Push(_State.Array);
            }

            /// <summary>
            /// Pops back to the enclosing context; the name argument is not used.
            /// </summary>
            public void EndArray(string name) {
                _state.Pop();
                _w.Write("],");
            }

            public void WriteField(string name, int value) {
                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
                } else {
                    _w.Write(value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
                }
            }
            public void WriteField(string name, string value) {
                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":" + _Escape(value) + ",");
                } else {
                    _w.Write(_Escape(value) + ",");
                }
            }
            public void WriteField(string name, double value) {
                if (_state.Peek() == _State.Object) {
                    // The double is formatted in the invariant culture, so its decimal separator
                    // is always a dot.
                    _w.Write(name + ":new Real(" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "),");
                } else {
                    _w.Write("new Real(" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "),");
                }
            }
            public void WriteField(string name, byte[] value) {
                if (_state.Peek() == _State.Object) {
                    // Bytes are carried as Base64 text inside a Bytes constructor call.
                    _w.Write(name + ":new Bytes('" + Convert.ToBase64String(value) + "'),");
                } else {
                    _w.Write("new Bytes('" + Convert.ToBase64String(value) + "'),");
                }
            }
            public void WriteField(string name, bool value) {
                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":" + (value ? "true" : "false") + ",");
                } else {
                    _w.Write((value ? "true" : "false") + ",");
                }
            }
            public void WriteField(string name, Guid value) {
                if (_state.Peek() == _State.Object) {
                    // The N format writes the GUID as 32 hex digits with no hyphens or braces.
                    _w.Write(name + ":new Guid('" + value.ToString("N") + "'),");
                } else {
                    _w.Write("new Guid('" + value.ToString("N") + "'),");
                }
            }
            public void WriteField(string name, Sooid value) {
                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":new Sooid('" + Sooid.Encode(value) + "'),");
                } else {
                    _w.Write("new Sooid('" + Sooid.Encode(value) + "'),");
                }
            }
            public void WriteField(string name, long value) {
                if (_state.Peek() == _State.Object) {
                    // 64-bit values are wrapped in an Integer64 constructor call instead of being
                    // written as bare number literals.
                    _w.Write(name + ":new Integer64(" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "),");
                } else {
                    _w.Write("new Integer64(" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "),");
                }
            }

            /// <summary>
            /// A nested object is a plain object literal. The Object context is pushed so its
            /// fields get names even when the object itself is an array item, and it is popped
            /// afterwards to restore the caller's context.
            /// </summary>
            public void WriteObject(string name, IMessage value) {

                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":{");
                } else {
                    _w.Write("{");
                }
                _state.Push(_State.Object);
                value.Serialize(this);
                _state.Pop();
                _w.Write("},");
            }
            /// <summary>
            /// Like WriteObject, but wraps the literal in a Message constructor with the value's
            /// type name, in the same form the outer encode methods use.
            /// </summary>
            public void WriteMessage(string name, IMessage value) {
                if (_state.Peek() == _State.Object) {
                    _w.Write(name + ":new Message('" + value.MessageTypeName + "', {");
                } else {
                    _w.Write("new Message('" + value.MessageTypeName + "', {");
                }
                _state.Push(_State.Object);
                value.Serialize(this);
                _state.Pop();
                _w.Write("}),");
            }

            public void Close() {
                _w.Close();
            }

            /// <summary>
            /// Writes raw text with no escaping or context handling; the encoder uses it for the
            /// array brackets and message wrappers.
            /// </summary>
            public void Write(string p) {
                _w.Write(p);
            }

            internal void Flush() {
                _w.Flush();
            }
        }
    }
}
