using System;
using System.IO;

namespace PELRAVIA {
	/// <summary>
	/// The binary twin of TextWriter. An element is its DataType byte, its name and its value:
	/// names and strings length-prefixed UTF-8, numbers little-endian, a Boolean one byte, a Guid
	/// the bytes of Guid.ToByteArray, a ByteStream or a Sooid an Int32 length and the bytes; an
	/// ElementList is its type and name, a Document adds a UInt32 version, and EndOfElementList is
	/// its type byte alone.
	/// </summary>
	public class BinaryWriter : IWriter {
		System.IO.BinaryWriter _w;

		public BinaryWriter(Stream s) {
			_w = new System.IO.BinaryWriter(s);
			// Opens the document, as TextWriter's prologue "V1 {" does; nothing in this class
			// closes it.
			WriteBeginDocument("", 1);
		}

		void _WriteHeader(DataType type, string name) {
			_w.Write((byte)type);
			_w.Write(name);
		}

		public void WriteBeginElementList(string name) {
			_WriteHeader(DataType.ElementList, name);
		}

		public void WriteBeginDocument(string name, uint version) {
			_WriteHeader(DataType.Document, name);
			_w.Write(version);
		}

		public void WriteEndElementList() {
			_w.Write((byte)DataType.EndOfElementList);
		}

		public void WriteInt32(string name, int v) {
			_WriteHeader(DataType.Int32, name);
			_w.Write(v);
		}

		public void WriteInt64(string name, long v) {
			_WriteHeader(DataType.Int64, name);
			_w.Write(v);
		}

		public void WriteGuid(string name, Guid v) {
			_WriteHeader(DataType.Guid, name);
			_w.Write(v.ToByteArray());
		}

		public void WriteSooid(string name, Sooid v) {
			byte[] b = v.ToArray();
			_WriteHeader(DataType.Sooid, name);
			_w.Write(b.Length);
			_w.Write(b);
		}

		public void WriteDouble(string name, double v) {
			_WriteHeader(DataType.Double, name);
			_w.Write(v);
		}

		public void WriteBoolean(string name, bool v) {
			_WriteHeader(DataType.Boolean, name);
			_w.Write(v);
		}

		public void WriteString(string name, string v) {
			_WriteHeader(DataType.String, name);
			_w.Write(v);
		}

		public void WriteByteStream(string name, byte[] v, int offset, int length) {
			_WriteHeader(DataType.ByteStream, name);
			_w.Write(length);
			_w.Write(v, offset, length);
		}

		public void WriteByteStream(string name, byte[] v) {
			WriteByteStream(name, v, 0, v.Length);
		}

		public void WriteElement(params object[] l) {
			TextWriter._WriteElement(this, l.GetEnumerator(), false);
		}

		public void Flush() {
			_w.Flush();
		}

		public void Close() {
			_w.Close();
		}
	}
}
