#define WRITETRACE
using System;

using Base;

namespace PELRAVIA
{
    /// <summary>
    /// Token kinds of a text form; the byte-level DataType enum is separate.
    /// </summary>
    internal enum _TokenType
    {
        LCurly,
        RCurly,
        Identifier,
        String,
        Int,
        Int64,
        Double,
        Base64Blob,
        Guid,
        Sooid
    }

    /// <summary>
    /// Values below 0x80 are structural markers and values with the high bit set are scalar field
    /// types; the gap leaves 0x86, 0x87 and 0x8A to 0x8E unused.
    /// </summary>
    public enum DataType : byte
    {
        Root = 0,
        ElementList = 1,
        Document = 2,
        EndOfElementList = 3,
        MASK_Array = 0x80,
        String=0x81,
        Int32=0x82,
        Int64=0x83,
        Guid=0x84,
        Double=0x85,
        ByteStream=0x88,
        Sooid=0x89,
        Boolean=0x8F
    }

    /// <summary>
    /// Read advances to the next element and DataType tells which value property applies; reading
    /// another property is not defined by this interface.
    /// </summary>
    public interface IReader
    {
        bool Read();
        bool Skip();
        /// <summary>
        /// Mark records a position that ReadUntilMarker then reads up to.
        /// </summary>
        void Mark();
        bool ReadUntilMarker();
        
        int Int32{ get; }
        long Int64{ get; }
        string String{get;}
        System.Guid Guid { get; }
        Sooid Sooid { get; }
        byte[] Bytes{get;}
        bool Boolean{ get; }
        double Double { get; }
        string Name{get;}
        /// <summary>
        /// Applies to Document elements, written with a version by WriteBeginDocument.
        /// </summary>
        uint DocumentVersion { get; }
        DataType DataType{ get; }
    }

    public interface IWriter
    {
        /// <summary>
        /// Write the beginning of a named ElementList
        /// </summary>
        /// <param name="name"></param>
        void WriteBeginElementList(string name);
        /// <summary>
        /// Write the beginning of a document type
        /// </summary>
        /// <param name="name"></param>
        /// <param name="version"></param>
        void WriteBeginDocument(string name, uint version);
        /// <summary>
        /// Write the end of the innermost ElementList
        /// </summary>
        void WriteEndElementList();
        /// <summary>
        /// Write an Int32 within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteInt32(string name, int v);
        /// <summary>
        /// Write an Int64 within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteInt64(string name, long v);
        /// <summary>
        /// Write a Guid within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteGuid(string name,System.Guid v);
        /// <summary>
        /// Write a Sooid within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteSooid(string name,Sooid v);
        /// <summary>
        /// Write a Double within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteDouble(string name, double v);
        /// <summary>
        /// Write a Boolean within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteBoolean(string name, bool v);
        /// <summary>
        /// Write a String within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteString(string name, string v);
        /// <summary>
        /// Write an array of bytes within the current ElementList
        /// </summary>
        /// <param name="name"></param>
        /// <param name="v"></param>
        void WriteByteStream(string name, byte[] v, int offset, int length);
        ///<summary>
        ///WriteByteStream overload that takes a byte array(presumably the entire array)
        ///</summary>
        void WriteByteStream(string name, byte[] v);
        /// <summary>
        /// Write a complete list of elements, including beginning and end
        /// </summary>
        /// <param name="l"></param>
        void WriteElement(params object[] l);
        /// <summary>
        /// Flush the output
        /// </summary>
        void Flush();
        /// <summary>
        /// Declared separately from Flush, so callers that need the output flushed should call
        /// Flush before Close.
        /// </summary>
        void Close();
    }
}
