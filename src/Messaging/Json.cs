/*
 * Writes messages as JSON text. JsonMessageEncoder frames a whole stream as one JSON array of
 * message envelopes, and JsonMessageWriter receives each message's fields through IMessageWriter
 * calls. The writer does not emit fields as they arrive. It collects each value's finished JSON
 * text in a dictionary keyed by field name, adding a type suffix such as ":guid" or ":long" where
 * plain JSON can't carry the type, and writes the whole object on FlushMessage. The encoder and
 * its one writer share a TextWriter, so each Encode call writes the envelope opening, lets the
 * message serialize into the writer, flushes the collected object into the same text, then closes
 * the envelope. Close must come last to end the array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Messaging
{
    public class JsonMessageEncoder : IMessageEncoder
    {
        /// <summary>
        /// _w and _jw wrap the same TextWriter, so envelope text written here and object text
        /// flushed by _jw reach it in call order.
        /// </summary>
        TextWriter _w;
        JsonMessageWriter _jw;
        /// <summary>
        /// True until the first envelope is written; every later envelope is preceded by ", " so
        /// the array stays comma-separated.
        /// </summary>
        bool _first = true;
        public JsonMessageEncoder(System.IO.Stream s) : this(new System.IO.StreamWriter(s)) { }
        public JsonMessageEncoder(System.IO.Stream s, Encoding e) : this(new System.IO.StreamWriter(s, e)) { }
        public JsonMessageEncoder(System.IO.TextWriter w)
        {
            _w = w;
            _jw = new JsonMessageWriter(w);
            // The array opens at construction, so an encoder closed without any messages still
            // yields "[]" and a newline.
            _w.Write("[");
        }

        /// <summary>
        /// For a type named Ping, final, with id 7, this writes { "message:Ping": { ... },
        /// "isfinal": true, "requestid": 7}; an id of 0 leaves the requestid key out. Flushing
        /// after each envelope sends it to the stream before the next call.
        /// </summary>
        public void EncodeResponse(IMessage m, bool isFinal, int requestId)
        {
            if (!_first)
                _w.Write(", ");
            _first = false;
            _w.Write("{ \"message:" + m.MessageTypeName + "\": ");
            m.Serialize(_jw);
            // FlushMessage writes the fields Serialize collected and empties the dictionary, so
            // the next message starts with no leftover keys.
            _jw.FlushMessage();
            _w.Write(", \"isfinal\": " + (isFinal ? "true" : "false"));
            if (requestId != 0)
                _w.Write(", \"requestid\": " + requestId);
            _w.Write("}");
            _w.Flush();
        }

        /// <summary>
        /// Same envelope as EncodeResponse but without an isfinal key.
        /// </summary>
        public void EncodeRequest(IMessage m, int requestId)
        {
            if (!_first)
                _w.Write(", ");
            _first = false;
            _w.Write("{ \"message:" + m.MessageTypeName + "\": ");
            m.Serialize(_jw);
            _jw.FlushMessage();
            if (requestId != 0)
                _w.Write(", \"requestid\": " + requestId);
            _w.Write("}");
            _w.Flush();
        }

        /// <summary>
        /// Plain envelope with neither isfinal nor requestid.
        /// </summary>
        public void EncodeMessage(IMessage m)
        {
            if (!_first)
                _w.Write(", ");
            _first = false;
            _w.Write("{ \"message:" + m.MessageTypeName + "\": ");
            m.Serialize(_jw);
            _jw.FlushMessage();
            _w.Write("}");
            _w.Flush();
        }

        public void Close()
        {
            // Ends the array opened in the constructor; closing a StreamWriter also closes its
            // stream, so the encoder can't be used afterwards.
            _w.Write("]\n");
            _w.Close();
        }
    }

    public class JsonMessageWriter : IMessageWriter
    {
        TextWriter _w;
        public JsonMessageWriter(System.IO.Stream s) : this(new System.IO.StreamWriter(s)) { }
        public JsonMessageWriter(System.IO.Stream s, Encoding e) : this(new System.IO.StreamWriter(s, e)) { }
        public JsonMessageWriter(System.IO.TextWriter w)
        {
            _w = w;
        }

        public string _Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\v':
                        sb.Append("\\u000b");
                        break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u" + ((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return '"' + sb.ToString() + '"';
        }

        /// <summary>
        /// A key first gets a plain string value; only after BeginArray set a list there do later
        /// values append, so a repeated field without BeginArray throws InvalidCastException.
        /// </summary>
        void _Add(string key, string value)
        {
            object v;
            if (_values.TryGetValue(key, out v))
                ((List<string>)v).Add(value);
            else
                _values[key] = value;
        }

        /// <summary>
        /// Replaces whatever the name held with an empty list so later values append. Typed
        /// WriteField overloads then move it under their suffixed key; an array left empty stays
        /// under the plain name and is written as [].
        /// </summary>
        public void BeginArray(string name)
        {
            _values[name] = new List<string>();
        }

        /// <summary>
        /// Nothing to close: the list stays in _values until FlushMessage writes it.
        /// </summary>
        public void EndArray(string name)
        {
        }

        public void WriteField(string name, Int32 value)
        {
            _Add(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void WriteField(string name, String value)
        {
            // Escaped and quoted here, so _values holds ready-to-write JSON text.
            _Add(name, _Escape(value));
        }

        /// <summary>
        /// Moves what BeginArray(name) stored to the suffixed key name2 so typed array elements
        /// append to that list. Example: BeginArray("ids") and then two Guid fields. The first call
        /// moves the list to "ids:guid" and both values append; the second finds nothing left under
        /// "ids".
        /// </summary>
        void _FixArray(string name, string name2)
        {
            object tmp;
            if (_values.TryGetValue(name, out tmp))
            {
                _values.Remove(name);
                _values[name2] = tmp;
            }
        }

        public void WriteField(string name, Double value)
        {
            _FixArray(name, name + ":real");
            // The number is written as a quoted string under a ":real" key so the reader knows the
            // type, in the invariant culture that the reader parses.
            _Add(name + ":real", _Escape(value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        public void WriteField(string name, Byte[] value)
        {
            _FixArray(name, name + ":bytestream");
            // Bytes go out as a quoted Base64 string under a ":bytestream" key.
            _Add(name + ":bytestream", _Escape(Convert.ToBase64String(value)));
        }

        public void WriteField(string name, bool value)
        {
            // Written as bare JSON true or false under the plain name, like Int32 values and
            // strings, because JSON carries those types itself.
            _Add(name, value ? "true" : "false");
        }

        /// <summary>
        /// Base64 of the Guid's 16 bytes is 24 characters ending in "=="; swapping '/' for '-' and
        /// dropping the padding leaves 22 characters, and '+' is kept.
        /// </summary>
        static string _EncodeGUID(Guid g)
        {
            var b = g.ToByteArray();
            return Convert.ToBase64String(b).Replace("/", "-").Replace("=", "");
        }
        public void WriteField(string name, Guid value)
        {
            _FixArray(name, name + ":guid");
            _Add(name + ":guid", _Escape(_EncodeGUID(value)));
        }

        public void WriteField(string name, Sooid value)
        {
            _FixArray(name, name + ":sooid");
            // Sooid.Encode decides the text, which is quoted under a ":sooid" key.
            _Add(name + ":sooid", _Escape(Sooid.Encode(value)));
        }

        public void WriteField(string name, Int64 value)
        {
            _FixArray(name, name + ":long");
            // Int64 goes out as a quoted string under ":long", unlike Int32, which is written as a
            // bare number.
            _Add(name + ":long", _Escape(value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Serializes the nested message through its own writer and StringWriter, then stores the
        /// finished object text unescaped, so it appears as a nested JSON object rather than a
        /// string.
        /// </summary>
        public void WriteObject(string name, IMessage value)
        {
            var sw = new StringWriter();
            var mw = new JsonMessageWriter(sw);
            value.Serialize(mw);
            mw.FlushMessage();
            _Add(name, sw.ToString());
        }

        public void WriteMessage(string name, IMessage value)
        {
            var sw = new StringWriter();
            var mw = new JsonMessageWriter(sw);
            value.Serialize(mw);
            mw.FlushMessage();
            // The key carries the nested message's type name, e.g. "body:Ping", so the type
            // travels with the value.
            _FixArray(name, name + ":" + value.MessageTypeName);
            _Add(name + ":" + value.MessageTypeName, sw.ToString());
        }

        Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Writes all collected keys as one JSON object, with each key escaped and quoted. List
        /// values become [a, b] arrays and other values are written as their stored text. Clearing
        /// _values afterwards lets the encoder reuse this writer for the next message.
        /// </summary>
        internal void FlushMessage()
        {
            _w.Write("{ ");
            bool first = true;
            foreach (var kv in _values)
            {
                if (!first)
                    _w.Write(", ");
                first = false;
                if (kv.Value is List<string>)
                {
                    var v = kv.Value as List<string>;
                    _w.Write(_Escape(kv.Key) + ": [");
                    bool first2 = true;
                    foreach (var s in v)
                    {
                        if (!first2)
                            _w.Write(", ");
                        first2 = false;
                        _w.Write(s);
                    }
                    _w.Write("]");
                }
                else
                {
                    var v = kv.Value as string;
                    _w.Write(_Escape(kv.Key) + ": " + v);
                }
            }
            _w.Write("}");
            _values.Clear();
            _w.Flush();
        }

        public void Close()
        {
            _w.Close();
        }

        /// <summary>
        /// Writes raw text straight to the TextWriter, outside the collected fields.
        /// </summary>
        public void Write(string p)
        {
            _w.Write(p);
        }

        internal void Flush()
        {
            _w.Flush();
        }
    }
}
