/*
 * Turns a character stream into tokens: braces, identifiers, quoted strings, Base64 blobs in angle
 * brackets, and numbers that become 32- or 64-bit integers, doubles, hex values, GUIDs or quoted
 * Sooid values. _Lexer reads one character at a time through _Read, which keeps the line and
 * stream offset. Its Tokens iterator yields tokens lazily, so lexing moves forward only when the
 * consumer calls MoveNext. Most scanners must read one character past their token, so that
 * character stays in c and the reuse flag makes the main loop examine it again. Malformed numbers
 * and Sooid quotes raise ParseException with the token's line and offset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace PELRAVIA {
	
	/// <summary>
	/// One lexed item. Type says which value field is filled, and the other fields stay at their
	/// defaults.
	/// </summary>
	internal struct _Token {
		public _TokenType Type;
		public int StartOff;
		public int StartLine;

		public string  IdentifierValue;
		public int     IntValue;
		public long    Int64Value;
		public byte[]  Base64Value;
		public double  DoubleValue;
		public Guid    GuidValue;
		public Sooid   SooidValue;
		public string  StringValue;

		/// <summary>
		/// Only the identifiers "t" and "f" are booleans. Any other identifier, or a token with no
		/// identifier, throws InvalidOperationException.
		/// </summary>
		public bool BooleanValue {
			get {
				if (IdentifierValue != null) {
					if (IdentifierValue == "t")
						return true;
					if (IdentifierValue == "f")
						return false;
				}
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Reads a tag such as "V12" as 12. An identifier that does not start with V, or whose
		/// remainder is not an unsigned integer (for example "Vx" or "V-1"), throws
		/// FormatException.
		/// </summary>
		public uint VersionValue {
			get {
				if (IdentifierValue != null) {
					if (IdentifierValue[0] != 'V')
						throw new FormatException();
					uint r;
					if (uint.TryParse(IdentifierValue.Substring(1), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out r))
						return r;
					throw new FormatException();
				}
				throw new InvalidOperationException();
			}		
		}

		/// <summary>
		/// Debug text for a token. A blob shows only BLOB, and a type with no case gives INVALID.
		/// </summary>
		public override string ToString() {
			switch (Type) {
				case _TokenType.LCurly:
					return "{";
				case _TokenType.RCurly:
					return "}";
				case _TokenType.Identifier:
					return "ID(" + IdentifierValue + ")";
				case _TokenType.String:
					return "STRING(" + StringValue + ")";
				case _TokenType.Int:
					return "INT(" + IntValue + ")";
				case _TokenType.Int64:
					return "INT64(" + Int64Value + ")";
				case _TokenType.Double:
					return "DOUBLE(" + DoubleValue + ")";
				case _TokenType.Base64Blob:
					return "BLOB";
				case _TokenType.Guid:
					return "GUID(" + GuidValue + ")";
				case _TokenType.Sooid:
					return "SOOID(" + SooidValue + ")";
			}
			return "INVALID";
		}
	}

	/// <summary>
	/// A Line of 0 means no known location, which is what the one-argument constructor gives.
	/// Callers in this code pass a token's stream-wide offset as the character.
	/// </summary>
	public class ParseException : Exception {
		int _line;
		int _char;

		public int Line {
			get { return _line; }
			set { _line = value; }
		}

		public int Character {
			get { return _char; }
			set { _char = value; }
		}

		public ParseException(string s) : this(s, 0, 0) {
		}

		public ParseException(string s, int line, int character) : base(s) {
			_line = line;
			_char = character;
		}

		/// <summary>
		/// Message returns the text with its location. ToString reads base.Message, so the two do
		/// not recurse, and the text carries no type name or stack trace.
		/// </summary>
		public override string Message {
			get {
				return ToString();
			}
		}

		public override string ToString() {
			if(_line > 0)
				return string.Format("{0} at line {1} character {2}", base.Message, _line, _char);
			return base.Message + " at unspecified location";
		}
	}

	/// <summary>
	/// Raised when a document's version is not one this reader knows.
	/// </summary>
	public class InvalidDocumentVersionException : Exception {
		public InvalidDocumentVersionException(uint version) : base("Invalid document version: V" + version) {
		}
	}

	internal class _Lexer {
		StreamReader _tr;
		int _line = 1;
		/// <summary>
		/// Starts at -1 so the first character read has offset 0.
		/// </summary>
		int _off= -1;

		public _Lexer(Stream s) {
			_tr = new StreamReader(s);
		}

		/// <summary>
		/// Returns '\0' at end of stream or on an IOException, and every scanner treats '\0' as end
		/// of input. Each character read, newline included, advances _off by one.
		/// </summary>
		char _Read() {
			int ir;
			try {
				ir = _tr.Read();
			} catch (System.IO.IOException) {
				return '\0';
			}
			if (ir == -1) {
				return '\0';
			}
			char c = (char)ir;
			++_off;
			if (c == '\n') {
				++_line;
			}
			return c;
		}

		// return true if a character is a hexadecimal digit
		bool IsHexDigit(char c) {
			switch (c) {
				case 'a':
				case 'A':
				case 'b':
				case 'B':
				case 'c':
				case 'C':
				case 'd':
				case 'D':
				case 'e':
				case 'E':
				case 'f':
				case 'F':
					return true;
				default:
					return char.IsDigit(c);
			}
		}
		/// <summary>
		/// These are the characters accepted after a 0g prefix in a GUID literal.
		/// </summary>
		public bool IsGuidChar(char c) {
			return IsHexDigit(c) || c == '{' || c == '}' || c == '-';
		}
		
		/// <summary>
		/// Each get returns a new iterator, but all of them share the same stream and position
		/// counters.
		/// </summary>
		public IEnumerator<_Token> Tokens {
			get {
				char c = '\0';
				bool reuse = false;
				// When reuse is set, c already holds the character that ended the previous token
				// and is used without reading a new one.
				while (reuse || (c = _Read()) != '\0') {
					reuse = false;
				
					if (char.IsWhiteSpace(c)) {
						continue;
					}
					if (c == '{') {
						yield return new _Token{ Type = _TokenType.LCurly, StartOff = _off, StartLine = _line };
						continue;
					}
					if (c == '}') {
						yield return new _Token{ Type = _TokenType.RCurly, StartOff = _off, StartLine = _line };
						continue;
					}
					// Identifiers start with a letter, '_' or ':' and continue with letters,
					// digits, '_', '.' or ':', so "a.b:c1" is one identifier. StartOff is taken
					// after scanning and is the offset of the character that ended the identifier,
					// while StartLine is the line where it began.
					if (char.IsLetter(c) || c == '_' || c == ':') {
						StringBuilder sb = new StringBuilder();
						int coff = 1;
						int cline = _line;
						sb.Append(c);
						if ((c = _Read()) == '\0') {
							break;
						}
						while (char.IsLetter(c) || char.IsDigit(c) || c == '_' || c == '.' || c == ':') {
							++coff;
							sb.Append(c);
							if ((c = _Read()) == '\0') {
								yield break;
							}
						}
						// the character that ended the identifier is examined again
						reuse = true;
						yield return new _Token{ 
							Type = _TokenType.Identifier, 
							StartOff = _off,
							StartLine = cline,
							IdentifierValue = sb.ToString()
						};
						continue;
					}
					
					if (c == '<') {
						// Read in base64 (ignoring whitespace)
						_Token tok = new _Token {
							Type = _TokenType.Base64Blob,
							StartOff = _off,
							StartLine = _line
						};
						StringBuilder sb = new StringBuilder();
						c = _Read();
						if (c == '\0') {
							break;
						}
						while (c != '>') {
							if (char.IsWhiteSpace(c)) {
								c = _Read();
								if (c == '\0') {
									yield break;
								}
								continue;
							}
							sb.Append(c);
							c = _Read();
							if (c == '\0') {
								yield break;
							}
						}
						// Everything before '>' except whitespace forms the Base64 text, so "<>"
						// gives an empty array. Invalid Base64 throws FormatException from
						// Convert, not ParseException.
						tok.Base64Value = Convert.FromBase64String(sb.ToString());
						yield return tok;
						continue;
					}

					// read in a utf8-encoded string
					if (c == '\'' || c == '"' || c == '|' || c == '`') {
						StringBuilder sb = new StringBuilder();
						// Four quote characters can open a string, and only the same character
						// closes it, so a ' can appear unescaped inside "...".
						char quote = c;
						_Token tok = new _Token {
							Type = _TokenType.String,
							StartOff = _off,
							StartLine = _line
						};
						c = _Read();
						if (c == '\0') {
							break;
						}
						while (c != quote) {
							// A backslash takes the next character literally except n, r and t, so
							// \\ gives one backslash and \" gives a quote.
							if (c == '\\') {
								char cescape = _Read();
								if (cescape == '\0')
									yield break;
								switch (cescape) {
									case 'n':
										sb.Append('\n');
										break;
									case 'r':
										sb.Append('\r');
										break;
									case 't':
										sb.Append('\t');
										break;
									default:
										sb.Append(cescape);
										break;
								}
							} else {
								sb.Append(c);
							}
							c = _Read();
							if(c == '\0') {
								yield break;
							}
						}

						tok.StringValue = sb.ToString();
						yield return tok;
						continue;
					}

					// Numbers start with a sign or a digit. The scanner first settles the 0x, 0g,
					// 0s and bare-zero forms, then collects a plain number and picks its type from
					// the characters it saw.
					if (c == '-' || c == '+' || char.IsDigit(c)) {
						_Token tok = new _Token {
							StartOff = _off,
							StartLine = _line
						};

						StringBuilder sb = new StringBuilder();
						sb.Append(c);
						bool isguid = false;
						bool ishex = false;
						bool issooid = false;
						bool isint = false;
						// After a leading '0', a following x, g or s picks hex, guid or sooid
						// form, and whitespace or '}' means a bare zero; any other character is
						// kept and parsed as an ordinary number.
						if (c == '0') {
							c = _Read();
							if (c == '\0') {
								break;
							}

							if (c == 'x') {
								ishex = true;
							} else if(c == 'g') {
								isguid = true;
							} else if (c == 's') {
								issooid = true;
							} else if (char.IsWhiteSpace(c) || c == '}') {
								isint = true;
							}
							// After 0x, 0g or 0s the letter stays in sb and one more character is
							// read. Another character after a 0, such as '.' in "0.5", is also
							// kept, and scanning goes on as a plain number.
							if (!isint) {
								sb.Append(c);
								c = _Read();
								if (c == '\0') {
									break;
								}
							}
						} else {
							// One more character is read, so c again holds the first character not
							// yet consumed.
							c = _Read();
							if(c == '\0') {
								break;
							}
						}

						if (isguid) {
							StringBuilder hs = new StringBuilder();
							// Braces are kept in sb, but only hex digits and dashes go into hs.
							// The dashed 36-character form therefore reaches the Guid constructor,
							// which throws FormatException on a malformed value.
							while (IsGuidChar(c)) {
								sb.Append(c);
								if (IsHexDigit(c) || c == '-') {
									hs.Append(c);
								}
								c = _Read();
								if (c == '\0') {
									yield break;
								}
							}
							string uidstr = hs.ToString();
							tok.Type = _TokenType.Guid;
							tok.GuidValue = new Guid(uidstr);
							reuse = true;
							yield return tok;
							continue;
						} 

						if (ishex) {
							while (IsHexDigit(c)) {
								sb.Append(c);
								c = _Read();
								if (c == '\0') {
									yield break;
								}
							}
							
							string ints = sb.ToString();
							tok.Type = _TokenType.Int;
							// sb holds "0x" plus the digits, and Substring(2) removes the prefix,
							// so "0x1F" gives 31. HexNumber reads a 32-bit pattern, so
							// "0xFFFFFFFF" gives -1.
							tok.IntValue = Int32.Parse(ints.Substring(2), System.Globalization.NumberStyles.HexNumber);
							reuse = true;
							yield return tok;
							continue;
						}

						if (isint) {
							tok.Type = _TokenType.Int;
							tok.IntValue = 0;
							// The whitespace or '}' after the zero is rescanned, so a brace still
							// closes its list.
							reuse = true;
							yield return tok;
							continue;
						}

						if (issooid) {
							// must be surrounded by quote
							if (c == '\'' || c == '"' || c == '|' || c == '`') {
								sb = new StringBuilder();
								char quote = c;
								tok.Type = _TokenType.Sooid;
								// The token's position moves to the opening quote. The quoted text
								// uses the same escapes as strings and goes to Sooid.Parse.
								tok.StartOff = _off;
								tok.StartLine = _line;
								c = _Read();
								if (c == '\0') {
									break;
								}
								while (c != quote) {
									if (c == '\\') {
										char cescape = _Read();
										if (cescape == '\0')
											yield break;
										switch (cescape) {
											case 'n':
												sb.Append('\n');
												break;
											case 'r':
												sb.Append('\r');
												break;
											case 't':
												sb.Append('\t');
												break;
											default:
												sb.Append(cescape);
												break;
										}
									} else {
										sb.Append(c);
									}
									c = _Read();
									if(c == '\0') {
										yield break;
									}
								}
								tok.SooidValue = Sooid.Parse(sb.ToString());
								yield return tok;
								continue;
							} else {
								throw new ParseException("Bad quote start: " + c, tok.StartLine, tok.StartOff);
							}
						}

						// str holds the one or two characters read so far and sets the starting
						// flags; after "0.", isdouble is already true.
						string str = sb.ToString();
						bool isdouble = str.Contains(".");
						bool isexponent = str.Contains("e") || str.Contains("E");
						bool islong = str.Contains("l");
						bool isspecial = str.Contains("n");
						// The scanner keeps reading characters that can belong to a decimal,
						// exponent, long suffix or inf literal. A second '.', a second exponent
						// letter, or any character after 'l' throws ParseException.
						while (char.IsDigit(c) || c == '.' || c == 'e' || c == 'E' || c == 'l' || c == '-' || c == '+' || c == 'n' || c == 'i' || c == 'f') {
							sb.Append(c);
							if (islong) {
								throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
							}
							if (c == 'l') {
								if (islong) {
									throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
								}
								islong = true;
							} else if (c == '.') {
								if (isdouble) {
									throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
								}
								isdouble = true;
							} else if (c == 'i' || c == 'n' || c == 'f' || c == 'a') {
								isspecial = true;
							} else if (c == 'e' || c == 'E') {
								if (isexponent) {
									throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
								}
								isexponent = true;
							}
							c = _Read();
							if (c == '\0') {
								yield break;
							}
						}

						// A number containing i, n or f must be exactly "+inf" or "-inf". An
						// unsigned "inf" starts with a letter and is lexed as an identifier.
						if (isspecial) {
							switch (sb.ToString()) {
								case "+inf":
									tok.Type = _TokenType.Double;
									tok.DoubleValue = Double.PositiveInfinity;
									break;
								case "-inf":
									tok.Type = _TokenType.Double;
									tok.DoubleValue = Double.NegativeInfinity;
									break;
								default:
									throw new ParseException("Bad special real: " + sb.ToString(), tok.StartLine, tok.StartOff);
							}
						} else {
							// An exponent makes the value a double, so "1e3" gives 1000.0. A long
							// suffix combined with a point or exponent is rejected.
							if (isexponent) {
								isdouble = true;
							}
							if (islong && isdouble) {
									throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
							}
							try {
								if (isdouble) {
									tok.Type = _TokenType.Double;
									tok.DoubleValue = Double.Parse(sb.ToString(), NumberFormatInfo.InvariantInfo);
								} else if (islong) {
									tok.Type = _TokenType.Int64;
									// The trailing 'l' is cut off before parsing, so "12l" gives
									// Int64 12. Only FormatException becomes ParseException; an
									// out-of-range value throws OverflowException from the parse
									// call.
									tok.Int64Value = Int64.Parse(sb.ToString(0, sb.Length - 1), NumberFormatInfo.InvariantInfo);
								} else {
									tok.Type = _TokenType.Int;
									tok.IntValue = Int32.Parse(sb.ToString(), NumberFormatInfo.InvariantInfo);
								} 
							} catch(FormatException) {
								throw new ParseException("Bad number: " + sb.ToString(), tok.StartLine, tok.StartOff);
							}
						}
						// The character that ended the number is examined again.
						reuse = true;
						yield return tok;
						continue;
					}
				}

				yield break;
			}
		}
	}
	
}
