/*
 * Reads a text document as a pull stream of named items. Each Read moves to the next item, and the
 * typed properties report its value. _Read takes tokens from _Lexer and reads each item as a name
 * token followed by a value token. _states holds the root, the document frame and one frame per
 * open element list, and _state is the current item. Scalars and list ends replace _state without
 * pushing, so the stack top stays the innermost open list until the next Read after a list end
 * pops it. Popping back to the root ends the document.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace PELRAVIA {
	public class TextReader : IReader {

		/// <summary>
		/// Serves both as a stack frame (root, document or open list) and as a detached record for
		/// a scalar or list end. Only frames on _states keep a MarkCount.
		/// </summary>
		class _ParseState {
			public DataType DataType;
			public string Name;
			public int MarkCount;
			public uint DocumentVersion;
			public int IntData;
			public long LongData;
			public double DoubleData;
			public Guid GuidData;
			public Sooid SooidData;
			public bool BoolData;
			public string StringData;
			public byte[] BytesData;
		}

		_ParseState _state;
		Stack<_ParseState> _states = new Stack<_ParseState>();
		IEnumerator<_Token> _tokens;
		bool _done;

		void _Push(_ParseState s) {
			_state = s;
			_states.Push(s);
		}

		_ParseState _Pop() {
			_states.Pop();
			_state = _states.Peek();
			return _state;
		}

		public TextReader(Stream s) : this(new _Lexer(s).Tokens) {
		}

		internal TextReader(IEnumerator<_Token> tokens) {
			_Init(tokens);
		}

		/// <summary>
		/// Takes its tokens from a new source and starts again at the root.
		/// </summary>
		internal void _Init(IEnumerator<_Token> tokens) {
			_tokens = tokens;
			_states.Clear();
			_done = false;
			_Push(new _ParseState { Name = "", DocumentVersion = 0, DataType = DataType.Root });
		}

		/// <summary>
		/// Running out of tokens throws ParseException unless only the root frame remains.
		/// </summary>
		_Token _Advance() {
			if (!_tokens.MoveNext() && _states.Count != 1) {
				throw new ParseException("Document ended prematurely");
			}
			return _tokens.Current;
		}

		bool _Read() {
			if (_done) {
				return false;
			}
			// A list end stays current until the next read, which only then pops the list's frame.
			// Reaching the root sets _done, so later reads return false.
			if (_state.DataType == DataType.EndOfElementList) {
				_Pop();
				if (_state.DataType == DataType.Root) {
					_done = true;
					return false;
				}
			}
			_Token vt = _Advance();

			// root document
			if (_state.DataType == DataType.Root) {
				// The first token must be a tag like "V1". Its Document frame is pushed, any
				// version other than 1 throws, and the '{' is consumed here, so the first
				// successful Read reports Document.
				if (vt.Type != _TokenType.Identifier) {
					throw new ParseException("Expected 'V1' at start of document", vt.StartLine, vt.StartOff);
				}
				try {
					_Push(new _ParseState { DocumentVersion = vt.VersionValue, DataType = DataType.Document });
					if(vt.VersionValue != 1)
						throw new InvalidDocumentVersionException(_state.DocumentVersion);
					vt = _Advance();
					if (vt.Type != _TokenType.LCurly) {
						throw new ParseException("Expected '{' after document version", vt.StartLine, vt.StartOff);
					}
					return true;
				} catch (FormatException) {
					throw new ParseException("Expected 'V1' at start of document", vt.StartLine, vt.StartOff);
				}
			}

			// The end marker is not pushed, so the closed list's frame stays on top for Skip and
			// ReadUntilMarker.
			if (vt.Type == _TokenType.RCurly) {
				_state = new _ParseState { DataType = DataType.EndOfElementList };
				return true;
			}

			if (vt.Type != _TokenType.Identifier) {
				return false;
			}
			// A name is followed by its value. "count 5" gives an Int32 named count, and "items {"
			// pushes an ElementList frame.
			_Token tvt = _Advance();
			switch (tvt.Type) {
			    case _TokenType.Identifier:
					// A bare-word value may be t, f or nan. A word starting with V would be an
					// embedded document and throws NotSupportedException.
					bool b;
					if (tvt.IdentifierValue == "t") {
						b = true;
					} else if (tvt.IdentifierValue == "f") {
						b = false;
					} else if (tvt.IdentifierValue == "nan") {
						_state = new _ParseState {
							DataType = DataType.Double,
							DoubleData = Double.NaN,
							Name = vt.IdentifierValue
						};
						break;
					} else if (tvt.IdentifierValue.StartsWith("V")) { 
						throw new NotSupportedException("Embedded documents not supported yet");
					} else {
						throw new ParseException("Invalid boolean value: " + tvt.IdentifierValue, vt.StartLine, vt.StartOff);
					}
					_state = new _ParseState {
						DataType = DataType.Boolean,
						BoolData = b,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Double:
					_state = new _ParseState {
						DataType = DataType.Double,
						DoubleData = tvt.DoubleValue,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Base64Blob:
					_state = new _ParseState {
						DataType = DataType.ByteStream,
						BytesData = tvt.Base64Value,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Int:
					_state = new _ParseState {
						DataType = DataType.Int32,
						IntData = tvt.IntValue,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Sooid:
					_state = new _ParseState {
						DataType = DataType.Sooid,
						SooidData = tvt.SooidValue,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Guid:
					_state = new _ParseState {
						DataType = DataType.Guid,
						GuidData = tvt.GuidValue,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.Int64:
					_state = new _ParseState {
						DataType = DataType.Int64,
						LongData = tvt.Int64Value,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.String:
					_state = new _ParseState {
						DataType = DataType.String,
						StringData = tvt.StringValue,
						Name = vt.IdentifierValue
					};
					break;
				case _TokenType.LCurly:
					_Push(new _ParseState {
						DataType = DataType.ElementList,
						Name = vt.IdentifierValue
					});
					break;
				default:
					throw new ParseException("Unexpected token: " + tvt.Type.ToString(), vt.StartLine, vt.StartOff);
			}
			return true;
		}

		public bool Read() {
			return _Read();
		}

		/// <summary>
		/// On a list or document header, reads to that list's own end and returns true, or false if
		/// the input runs out first. On a list end or an array value it returns at once, and on
		/// other scalars it throws.
		/// </summary>
		public bool Skip() {
			if (_state.DataType == DataType.Root) {
				throw new Exception("Attempting to Skip() at the root");
			} else if (_state.DataType == DataType.ElementList || _state.DataType == DataType.Document) {
				// The list's own frame is already on the stack, and its end is seen while that
				// frame is still there.
				int olevel = _states.Count;
				while (Read()) {
					// Nested list ends are seen with their own frames still on top, so the count
					// is above olevel and they do not match.
					if (_state.DataType == DataType.EndOfElementList && _states.Count == olevel) {
						return true;
					}
				}
			} else if (_state.DataType == DataType.EndOfElementList) {
				return true;
			} else if ((_state.DataType & DataType.MASK_Array) > 0) {
				return true;
			} else {
				throw new InvalidOperationException();
			}
			return false;
		}

		public void Mark() {
			// Adds the marker to the innermost open list's frame, so ReadUntilMarker stops at that
			// list's end.
			_states.Peek().MarkCount++;
		}

		public bool ReadUntilMarker() {
			// At a marked list end, one marker is used up and false is returned without advancing.
			// The next read then pops the list.
			if (_state.DataType == DataType.EndOfElementList && _states.Peek().MarkCount > 0) {
				_states.Peek().MarkCount--;
				return false;
			}
			return _Read();
		}


		/// <summary>
		/// Each typed getter returns its value only when DataType matches, and otherwise throws
		/// InvalidOperationException.
		/// </summary>
		public int Int32 {
			get {
				if (_state.DataType == DataType.Int32)
					return _state.IntData;
				throw new InvalidOperationException();
			}
		}

		public long Int64 {
			get {
				if (_state.DataType == DataType.Int64)
					return _state.LongData;
				throw new InvalidOperationException();
			}
		}

		public string String {
			get {
				if (_state.DataType == DataType.String)
					return _state.StringData;
				throw new InvalidOperationException();
			}
		}

		public Sooid Sooid {
			get {
				if (_state.DataType == DataType.Sooid)
					return _state.SooidData;
				throw new InvalidOperationException();
			}
		}

		public Guid Guid {
			get {
				if (_state.DataType == DataType.Guid)
					return _state.GuidData;
				throw new InvalidOperationException();
			}
		}

		public byte[] Bytes {
			get {
				if (_state.DataType == DataType.ByteStream)
					return _state.BytesData;
				throw new InvalidOperationException();
			}
		}

		public bool Boolean {
			get {
				if (_state.DataType == DataType.Boolean)
					return _state.BoolData;
				throw new InvalidOperationException();
			}
		}

		public double Double {
			get {
				if (_state.DataType == DataType.Double)
					return _state.DoubleData;
				throw new InvalidOperationException();
			}
		}


		/// <summary>
		/// The name is null for the document header and for list ends, and empty at the root.
		/// </summary>
		public string Name {
			get {
				return _state.Name;
			}
		}

		public uint DocumentVersion {
			get {
				if (_state.DataType == DataType.Document)
					return _state.DocumentVersion;
				throw new InvalidOperationException();
			}
		}

		public DataType DataType {
			get {
				return _state.DataType;
			}
		}
	}
}
