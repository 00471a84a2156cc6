/*
 * Connects IMessage to PELRAVIA readers and writers. PELRAVIAMessageWriter forwards each
 * IMessageWriter call to the matching PELRAVIA.IWriter method and nests messages as element lists.
 * PELRAVIAMessageHelper's encoders build a PELRAVIA writer over a MemoryStream and hand it to
 * PELRAVIAMessageEncoder. They then append one more WriteEndElementList and return the bytes, or
 * those bytes as UTF-8 text. Its decoders wrap the input in a PELRAVIA reader for
 * PELRAVIAMessageDecoder: byte-array decodes reuse a per-thread PELRAVIAMessageDecodeSession,
 * while stream decodes start fresh each call. Message equality compares binary encodings, and
 * hashing runs the message through HashMessageWriter.
 */
using System;
using System.Linq;
using System.Text;

namespace Messaging
{
    /// <summary>
    /// Adapts IMessageWriter calls onto an PELRAVIA.IWriter; each field becomes one named element and
    /// each nested message an element list.
    /// </summary>
    public class PELRAVIAMessageWriter : IMessageWriter
    {
        private PELRAVIA.IWriter _w;

        /// <summary>
        /// Opens the message's element list under its type name. Each marker is written only when
        /// it differs from its default, so a final message with request id 0 carries neither
        /// "__nonFinal" nor "__requestId".
        /// </summary>
        internal void BeginMessage(String typename, bool isFinal, int requestId)
        {
            _w.WriteBeginElementList(typename);
            if (!isFinal)
                _w.WriteBoolean("__nonFinal", true);
            if (requestId != 0)
                _w.WriteInt32("__requestId", requestId);
        }

        /// <summary>
        /// No markers are written, so array elements reach the PELRAVIA writer only as repeated
        /// fields of the same name.
        /// </summary>
        public void BeginArray(string name)
        {
        }

        public void EndArray(string name)
        {
        }

        /// <summary>
        /// Ends the open element list and flushes before closing the writer.
        /// </summary>
        public void Close()
        {
            _w.WriteEndElementList();
            _w.Flush();
            _w.Close();
        }

        /// <summary>
        /// Counterpart of BeginMessage; unlike Close, it leaves the writer open for the next
        /// message.
        /// </summary>
        internal void EndMessage()
        {
            _w.WriteEndElementList();
            _w.Flush();
        }

        public PELRAVIAMessageWriter(PELRAVIA.IWriter w)
        {
            _w = w;
        }

        public void WriteField(string name, Int32 value)
        {
            _w.WriteInt32(name, value);
        }

        public void WriteField(string name, String value)
        {
            _w.WriteString(name, value);
        }

        public void WriteField(string name, Double value)
        {
            _w.WriteDouble(name, value);
        }

        public void WriteField(string name, Byte[] value)
        {
            _w.WriteByteStream(name, value);
        }

        public void WriteField(string name, bool value)
        {
            _w.WriteBoolean(name, value);
        }

        public void WriteField(string name, Sooid value)
        {
            _w.WriteSooid(name, value);
        }

        public void WriteField(string name, Guid value)
        {
            _w.WriteGuid(name, value);
        }

        public void WriteField(string name, Int64 value)
        {
            _w.WriteInt64(name, value);
        }

        /// <summary>
        /// Nested fields go through this same adapter, so they land inside the element list opened
        /// here.
        /// </summary>
        public void WriteObject(string name, IMessage value)
        {
            _w.WriteBeginElementList(name);
            value.Serialize(this);
            _w.WriteEndElementList();
        }

        public void WriteMessage(string name, IMessage value)
        {
            // The list name carries the type name, e.g. "body:Ping", in the same way as the JSON
            // writer's key suffix.
            _w.WriteBeginElementList(name + ":" + value.MessageTypeName);
            value.Serialize(this);
            _w.WriteEndElementList();
        }
    }

    /// <summary>
    /// Keeps one reader and one decoder for reuse across byte-array decodes. The first call builds
    /// both; later calls only Init the existing reader with the new bytes, and the decoder bound to
    /// it then reads them. Calls on one session share that reader, so they must not overlap.
    /// </summary>
    public class PELRAVIAMessageDecodeSession
    {
        PELRAVIA.BinaryReader _reader;
        PELRAVIAMessageDecoder _dec;

        public IMessage DecodeBinaryMessage(byte[] s)
        {
            if (_reader == null)
            {
                _reader = new PELRAVIA.BinaryReader(s);
                _dec = new PELRAVIAMessageDecoder(_reader);
            }
            else
                _reader.Init(s);
            return _dec.DecodeMessage();
        }

        public IMessage DecodeBinaryRequest(out int requestId, byte[] s)
        {
            if (_reader == null)
            {
                _reader = new PELRAVIA.BinaryReader(s);
                _dec = new PELRAVIAMessageDecoder(_reader);
            }
            else
                _reader.Init(s);
            return _dec.DecodeRequest(out requestId);
        }

        public IMessage DecodeBinaryResponse(out int requestId, out bool isFinal, byte[] s)
        {
            if (_reader == null)
            {
                _reader = new PELRAVIA.BinaryReader(s);
                _dec = new PELRAVIAMessageDecoder(_reader);
            }
            else
                _reader.Init(s);
            return _dec.DecodeResponse(out requestId, out isFinal);
        }
    }

    public static class PELRAVIAMessageHelper
    {
        /// <summary>
        /// [ThreadStatic] gives each thread its own session, and the field starts null on every
        /// thread, which is why each fast path creates it on first use.
        /// </summary>
        [ThreadStatic]
        static PELRAVIAMessageDecodeSession _session;

        #region PELRAVIA fast paths

        /// <summary>
        /// Casting through object allows the conversion to T; a message of another type throws
        /// InvalidCastException, unlike the out-parameter overloads below, whose as yields null.
        /// </summary>
        public static T DecodeBinaryMessage<T>(byte[] s)
        {
            return (T)(object)DecodeBinaryMessage(s);
        }
        public static IMessage DecodeBinaryMessage(byte[] s)
        {
            if (_session == null)
                _session = new PELRAVIAMessageDecodeSession();
            return _session.DecodeBinaryMessage(s);
        }
        public static IMessage DecodeBinaryRequest(out int requestId, byte[] s)
        {
            if (_session == null)
                _session = new PELRAVIAMessageDecodeSession();
            return _session.DecodeBinaryRequest(out requestId, s);
        }
        public static IMessage DecodeBinaryResponse(out int requestId, out bool isFinal, byte[] s)
        {
            if (_session == null)
                _session = new PELRAVIAMessageDecodeSession();
            return _session.DecodeBinaryResponse(out requestId, out isFinal, s);
        }
        /// <summary>
        /// Builds the binary form in memory: the encoder writes the message, one more
        /// WriteEndElementList follows, and then ms.ToArray copies the bytes out. The NoValidate
        /// variants skip m.Validate.
        /// </summary>
        public static byte[] EncodeBinaryMessageNoValidate(IMessage m)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            enc.EncodeMessage(m);
            w.WriteEndElementList();
            return ms.ToArray(); 
        }
        public static byte[] EncodeBinaryRequestNoValidate(IMessage m, int requestId)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            enc.EncodeRequest(m, requestId);
            w.WriteEndElementList();
            return ms.ToArray();
        }
        public static byte[] EncodeBinaryResponseNoValidate(IMessage m, bool isFinal, int requestId)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            enc.EncodeResponse(m, isFinal, requestId);
            w.WriteEndElementList();
            return ms.ToArray();
        }
        public static byte[] EncodeBinaryMessage(IMessage m)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            // Validation runs before anything is encoded, so an exception from Validate leaves no
            // partial output.
            m.Validate("");
            enc.EncodeMessage(m);
            w.WriteEndElementList();
            return ms.ToArray();
        }
        public static byte[] EncodeBinaryRequest(IMessage m, int requestId)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            m.Validate("");
            enc.EncodeRequest(m, requestId);
            w.WriteEndElementList();
            return ms.ToArray();
        }
        public static byte[] EncodeBinaryResponse(IMessage m, bool isFinal, int requestId)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.BinaryWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            m.Validate("");
            enc.EncodeResponse(m, isFinal, requestId);
            w.WriteEndElementList();
            return ms.ToArray();
        }
        #endregion

        #region PELRAVIA Binary encoding

        /// <summary>
        /// Stream decoders build a fresh reader and decoder for each call instead of using the
        /// thread's session.
        /// </summary>
        public static IMessage DecodeBinaryMessage(System.IO.Stream s)
        {
            var dec = new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(s));
            return dec.DecodeMessage();
        }

        public static IMessage DecodeBinaryRequest(out int requestId, System.IO.Stream s)
        {
            var dec = new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(s));
            return dec.DecodeRequest(out requestId);
        }

        public static IMessage DecodeBinaryResponse(out int requestId, out bool isFinal, System.IO.Stream s)
        {
            var dec = new PELRAVIAMessageDecoder(new PELRAVIA.BinaryReader(s));
            return dec.DecodeResponse(out requestId, out isFinal);
        }

        /// <summary>
        /// Encodes fully into an array first, so nothing reaches the stream if validation or
        /// encoding throws.
        /// </summary>
        public static void EncodeBinaryMessageToStream(IMessage m, System.IO.Stream s)
        {
            byte[] b = EncodeBinaryMessage(m);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// as yields null when the decoded message isn't a T, instead of throwing.
        /// </summary>
        public static void DecodeBinaryMessage<T>(out T p, System.IO.Stream stream) where T : class,IMessage
        {
            IMessage m = DecodeBinaryMessage(stream);
            p = m as T;
        }

        public static void DecodeBinaryRequest<T>(out T p, out int requestId, System.IO.Stream stream) where T : class,IMessage
        {
            IMessage m = DecodeBinaryRequest(out requestId, stream);
            p = m as T;
        }

        public static void DecodeBinaryResponse<T>(out T p, out int requestId, out bool isFinal, System.IO.Stream stream) where T : class,IMessage
        {
            IMessage m = DecodeBinaryResponse(out requestId, out isFinal, stream);
            p = m as T;
        }

        #endregion

        #region Message equality

        /// <summary>
        /// Compares the validated binary encodings byte by byte, so two messages count as identical
        /// exactly when they encode to the same bytes. A length difference returns false before the
        /// loop, and an exception from either message's Validate propagates.
        /// </summary>
        public static bool MessagesAreIdentical(IMessage oldmessage, IMessage newmessage)
        {
            byte[] a = EncodeBinaryMessage(oldmessage);
            byte[] b = EncodeBinaryMessage(newmessage);

            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; ++i)
                if (a[i] != b[i])
                    return false;
            return true;
        }
        #endregion

        #region Text local reads

        public static IMessage DecodeTextMessage(string s)
        {
            // The string becomes UTF-8 bytes in a MemoryStream, which the PELRAVIA text reader
            // then reads.
            var dec = new PELRAVIAMessageDecoder(new PELRAVIA.TextReader(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(s))));
            return dec.DecodeMessage();
        }
        #endregion

        #region PELRAVIA Text encoding

        public static string EncodeCompactTextMessage(IMessage m)
        {
            var ms = new System.IO.MemoryStream();
            // Differs from EncodeTextMessage only by the Compact option; both return the writer's
            // bytes decoded as UTF-8.
            var w = new PELRAVIA.TextWriter(ms, PELRAVIA.TextWriterOptions.Compact);
            var enc = new PELRAVIAMessageEncoder(w);
            m.Validate("");
            enc.EncodeMessage(m);
            w.WriteEndElementList();
            return new System.Text.UTF8Encoding().GetString(ms.ToArray());
        }
        public static string EncodeTextMessage(IMessage m)
        {
            var ms = new System.IO.MemoryStream();
            var w = new PELRAVIA.TextWriter(ms);
            var enc = new PELRAVIAMessageEncoder(w);
            m.Validate("");
            enc.EncodeMessage(m);
            w.WriteEndElementList();
            return new System.Text.UTF8Encoding().GetString(ms.ToArray());
        }

        public static IMessage DecodeTextMessage(System.IO.Stream s)
        {
            var dec = new PELRAVIAMessageDecoder(new PELRAVIA.TextReader(s));
            return dec.DecodeMessage();
        }
        public static void EncodeTextMessageToStream(IMessage m, System.IO.Stream s)
        {
            // Goes through a string: the text form is built first and then encoded back to UTF-8
            // bytes for the stream.
            byte[] b = new System.Text.UTF8Encoding().GetBytes(EncodeTextMessage(m));
            s.Write(b, 0, b.Length);
        }

        public static void DecodeTextMessage<T>(out T p, string str) where T : class,IMessage
        {
            IMessage m = DecodeTextMessage(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(str)));
            p = m as T;
        }

        public static void DecodeTextMessage<T>(out T p, System.IO.Stream stream) where T : class,IMessage
        {
            IMessage m = DecodeTextMessage(stream);
            p = m as T;
        }
        #endregion

        #region Fast Message Hashing
        /// <summary>
        /// Hashes field values in Serialize order; the result is the writer's UInt64 cast to Int64.
        /// </summary>
        public static Int64 HashMessage(IMessage m)
        {
            var w = new HashMessageWriter();
            m.Serialize(w);
            return (Int64)w.Hash;
        }
        #endregion
    }

    /// <summary>
    /// Folds values into a 64-bit hash and ignores field names and array or nested-message
    /// boundaries, so two messages whose values give the same bytes in the same order hash equal.
    /// Each byte is XORed into the low bits, and then the state is multiplied by a fixed constant.
    /// </summary>
    public class HashMessageWriter : IMessageWriter
    {
        UInt64 _hash = 14695981039346656037;
        public UInt64 Hash { get { return _hash; } }
        /// <summary>
        /// Feeds four bytes, lowest first: 0x01020304 goes in as 04, 03, 02, 01.
        /// </summary>
        void _HashData(Int32 value)
        {
            _hash ^= (byte)value;
            _hash *= 1099511628211;
            _hash ^= (byte)(value >> 8);
            _hash *= 1099511628211;
            _hash ^= (byte)(value >> 16);
            _hash *= 1099511628211;
            _hash ^= (byte)(value >> 24);
            _hash *= 1099511628211;
        }
        void _HashData(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; ++i)
            {
                _hash ^= bytes[i];
                _hash *= 1099511628211;
            }
        }
        void _HashData(byte value)
        {
            _hash ^= value;
            _hash *= 1099511628211;
        }

        #region IMessageWriter Members

        public void WriteField(string name, Int32 value)
        {
            _HashData(value);
        }

        /// <summary>
        /// Only the UTF-8 bytes go in, with no length, so an empty string leaves the hash
        /// unchanged.
        /// </summary>
        public void WriteField(string name, String value)
        {
            _HashData(Encoding.UTF8.GetBytes(value));
        }

        public void WriteField(string name, Double value)
        {
            // A double enters as its 32-bit GetHashCode rather than its eight bytes, so doubles
            // with equal hash codes hash alike.
            _HashData(value.GetHashCode());
        }

        public void WriteField(string name, Byte[] value)
        {
            // This per-byte loop gives the same hash as the byte[] overload would.
            foreach (var b in value)
                _HashData(b);
        }

        public void WriteField(string name, bool value)
        {
            _HashData(value ? (byte)1 : (byte)0);
        }

        public void WriteField(string name, Guid value)
        {
            _HashData(value.ToByteArray());
        }

        public void WriteField(string name, Sooid value)
        {
            _HashData(value.ToByteArray());
        }

        public void WriteField(string name, Int64 value)
        {
            // The low 32 bits go first and then the high 32 bits, giving eight bytes from lowest
            // to highest.
            _HashData((int)value);
            _HashData((int)(value >> 32));
        }

        /// <summary>
        /// Nested messages are hashed inline with no marker, and WriteMessage values are handled
        /// the same way.
        /// </summary>
        public void WriteObject(string name, IMessage value)
        {
            value.Serialize(this);
        }

        public void BeginArray(string name)
        {
        }

        public void EndArray(string name)
        {
        }

        public void WriteMessage(string name, IMessage value)
        {
            value.Serialize(this);
        }

        public void Close()
        {
        }
        #endregion
    }
}
