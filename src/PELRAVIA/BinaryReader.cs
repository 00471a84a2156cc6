using System;
using System.IO;
using System.Collections.Generic;

namespace PELRAVIA {
	/// <summary>
	/// The binary twin of TextReader, reading what BinaryWriter writes. Each element is turned into
	/// the tokens of its text form, so the frames, Read, Mark, ReadUntilMarker and Skip are
	/// TextReader's own. An element's bytes are read only when its name is wanted, so over a
	/// network stream each message is decoded as it arrives.
	/// </summary>
	public class BinaryReader : TextReader {

		public BinaryReader(byte[] b) : this(new MemoryStream(b)) {
		}

		public BinaryReader(Stream s) : base(_Tokens(s)) {
		}

		/// <summary>
		/// Points the reader at a new buffer and starts again at the root.
		/// </summary>
		public void Init(byte[] b) {
			_Init(_Tokens(new MemoryStream(b)));
		}

		static IEnumerator<_Token> _Tokens(Stream s) {
			var r = new System.IO.BinaryReader(s);
			var toks = new _Token[2];
			int n;
			// No tokens at the end of the input, even inside an element; TextReader raises
			// ParseException when that end falls inside a list.
			while ((n = _ReadElement(r, toks)) > 0) {
				for (int i = 0; i < n; i++)
					yield return toks[i];
			}
		}

		/// <summary>
		/// Reads one element into toks and returns how many tokens it gave, or 0 at the end of
		/// the input.
		/// </summary>
		static int _ReadElement(System.IO.BinaryReader r, _Token[] toks) {
			try {
				var type = (DataType)r.ReadByte();
				if (type == DataType.EndOfElementList) {
					toks[0] = new _Token { Type = _TokenType.RCurly };
					return 1;
				}
				var name = new _Token { Type = _TokenType.Identifier, IdentifierValue = r.ReadString() };
				var v = new _Token();
				switch (type) {
					case DataType.ElementList:
						v.Type = _TokenType.LCurly;
						break;
					case DataType.Document:
						// The text form's version token, such as "V1"; the document's name is not kept.
						name.IdentifierValue = "V" + r.ReadUInt32();
						v.Type = _TokenType.LCurly;
						break;
					case DataType.String:
						v.Type = _TokenType.String;
						v.StringValue = r.ReadString();
						break;
					case DataType.Int32:
						v.Type = _TokenType.Int;
						v.IntValue = r.ReadInt32();
						break;
					case DataType.Int64:
						v.Type = _TokenType.Int64;
						v.Int64Value = r.ReadInt64();
						break;
					case DataType.Guid:
						v.Type = _TokenType.Guid;
						v.GuidValue = new Guid(_ReadBytes(r, 16));
						break;
					case DataType.Double:
						v.Type = _TokenType.Double;
						v.DoubleValue = r.ReadDouble();
						break;
					case DataType.ByteStream:
						v.Type = _TokenType.Base64Blob;
						v.Base64Value = _ReadBytes(r, r.ReadInt32());
						break;
					case DataType.Sooid:
						v.Type = _TokenType.Sooid;
						v.SooidValue = new Sooid(_ReadBytes(r, r.ReadInt32()));
						break;
					case DataType.Boolean:
						v.Type = _TokenType.Identifier;
						v.IdentifierValue = r.ReadBoolean() ? "t" : "f";
						break;
					default:
						throw new ParseException("Unknown data type: " + (byte)type);
				}
				toks[0] = name;
				toks[1] = v;
				return 2;
			} catch (EndOfStreamException) {
				return 0;
			}
		}

		static byte[] _ReadBytes(System.IO.BinaryReader r, int count) {
			byte[] b = r.ReadBytes(count);
			if (b.Length != count)
				throw new EndOfStreamException();
			return b;
		}
	}
}
