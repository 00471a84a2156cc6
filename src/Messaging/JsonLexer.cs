/*
 * Turns JSON text from a TextReader into a lazy sequence of tokens. GetEnumerator is an iterator
 * that reads one character at a time through _Read, skips whitespace, and yields a JsonToken for
 * each punctuation mark, number, string or literal. The token's Type says which of its String,
 * Integer or Double fields holds the value. End of input, a read error and a NUL character all
 * look alike and end the sequence. Malformed true/false/null literals throw JsonParseException,
 * while characters that start no token are skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace Messaging
{
    public class JsonToken
    {
        public TokenType Type;
        public enum TokenType
        {
            True,
            False,
            Null,
            String,
            Integer,
            Double,
            Colon,
            Comma,
            LBracket,
            RBracket,
            LCurly,
            RCurly
        }
        /// <summary>
        /// Set only for String tokens; Integer and Double likewise hold a value only for their own
        /// type, and the other fields stay at their defaults.
        /// </summary>
        public string String;
        public Int32 Integer;
        public double Double;

        /// <summary>
        /// Punctuation prints in quotes and values with a kind prefix, e.g. "Integer: 5"; the
        /// Double case formats in the current culture, unlike the lexer's invariant parsing.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case TokenType.Colon:
                    return "':'";
                case TokenType.Comma:
                    return "','";
                case TokenType.RCurly:
                    return "'}'";
                case TokenType.LCurly:
                    return "'{'";
                case TokenType.RBracket:
                    return "']'";
                case TokenType.LBracket:
                    return "'['";
                case TokenType.True:
                    return "true";
                case TokenType.False:
                    return "false";
                case TokenType.Null:
                    return "null";
                case TokenType.String:
                    return "String: " + String;
                case TokenType.Double:
                    return "Double: " + Double.ToString();
                case TokenType.Integer:
                    return "Integer: " + Integer.ToString();
            }
            return "<invalid>";
        }
    }

    public class JsonLexer
    {
        TextReader _tr;

        /// <summary>
        /// Maps end of stream (-1) and IOException to '\0', which every caller treats as end of
        /// input, so a real NUL in the text also ends lexing.
        /// </summary>
        private char _Read()
        {
            try
            {
                var w = _tr.Read();
                if (w < 0)
                    return (char)0;
                return (char)w;
            }
            catch (IOException)
            {
                return (char)0;
            }
        }

        public JsonLexer(TextReader tr)
        {
            _tr = tr;
        }

        /// <summary>
        /// Nothing is read until the caller calls MoveNext, and each token is read only far enough
        /// to complete it. haveChar marks a character already read past the end of a number, which
        /// the next pass must handle instead of reading a new one.
        /// </summary>
        public IEnumerator<JsonToken> GetEnumerator()
        {
            var ch = (char)0;
            bool haveChar = false;
            while (true)
            {
                if (!haveChar)
                {
                    ch = _Read();
                    //spin till we get something
                    if (ch == (char)0)
                        break;
                }
                haveChar = false;
                // Whitespace between tokens is dropped; only a number scan can end at a whitespace
                // character.
                if (Char.IsWhiteSpace(ch))
                    continue;
                if (ch == '{')
                    yield return new JsonToken { Type = JsonToken.TokenType.LCurly };
                else if (ch == '}')
                    yield return new JsonToken { Type = JsonToken.TokenType.RCurly };
                else if (ch == '[')
                    yield return new JsonToken { Type = JsonToken.TokenType.LBracket };
                else if (ch == ']')
                    yield return new JsonToken { Type = JsonToken.TokenType.RBracket };
                else if (ch == ':')
                    yield return new JsonToken { Type = JsonToken.TokenType.Colon };
                else if (ch == ',')
                    yield return new JsonToken { Type = JsonToken.TokenType.Comma };
                else if (ch == '-' || Char.IsDigit(ch))
                {
                    StringBuilder numbuilder = new StringBuilder();
                    // Takes every following character from this set without checking JSON number
                    // grammar. For "12," the scan stops at ',' and haveChar keeps it, so it
                    // becomes the next Comma token. A run like "1-2" fails Int32.TryParse, and
                    // then Double.Parse throws FormatException.
                    while ("1234567890-+eE.".Contains(ch.ToString()))
                    {
                        numbuilder.Append(ch);
                        ch = _Read();
                        // A number right at the end of input is still yielded below.
                        if (ch == (char)0)
                            break;
                    }
                    var s = numbuilder.ToString();
                    haveChar = true;
                    // A dot or exponent makes a double, and so does an integer beyond Int32. Both
                    // parse in the invariant culture.
                    int i;
                    // Examples: "42" gives Integer 42, "-7" gives Integer -7, "1.5e3" gives Double
                    // 1500, and "3000000000", too large for Int32, gives Double 3e9.
                    if (s.Contains(".") || s.Contains("e") || s.Contains("E") || !Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                        yield return new JsonToken { Type = JsonToken.TokenType.Double, Double = Double.Parse(s, CultureInfo.InvariantCulture) };
                    else
                        yield return new JsonToken { Type = JsonToken.TokenType.Integer, Integer = i };
                }
                else if (ch == '\"')
                {
                    // Reads up to the closing quote, decoding escapes as it goes; input that ends
                    // inside the string stops the sequence without yielding the partial string.
                    StringBuilder sb = new StringBuilder();
                    while (true)
                    {
                        ch = _Read();
                        if (ch == (char)0)
                            yield break;
                        if (ch == '\"')
                            break;
                        if (ch == '\\')
                        {
                            ch = _Read();
                            if (ch == (char)0)
                                yield break;
                            switch (ch)
                            {
                                case '\"':
                                    sb.Append('\"');
                                    break;
                                case '\\':
                                    sb.Append('\\');
                                    break;
                                case '/':
                                    sb.Append('/');
                                    break;
                                case 'b':
                                    sb.Append('\b');
                                    break;
                                case 'f':
                                    sb.Append('\f');
                                    break;
                                case 'n':
                                    sb.Append('\n');
                                    break;
                                case 'r':
                                    sb.Append('\r');
                                    break;
                                // "\v" is read as a vertical tab; unknown escapes are dropped.
                                case 'v':
                                    sb.Append('\v');
                                    break;
                                case 't':
                                    sb.Append('\t');
                                    break;
                                case 'u':
                                    var c1 = _Read();
                                    if (c1 == (char)0) yield break;
                                    var c2 = _Read();
                                    if (c2 == (char)0) yield break;
                                    var c3 = _Read();
                                    if (c3 == (char)0) yield break;
                                    var c4 = _Read();
                                    if (c4 == (char)0) yield break;
                                    sb.Append((Char)Int32.Parse("" + c1 + c2 + c3 + c4, System.Globalization.NumberStyles.HexNumber));
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                            sb.Append(ch);
                    }
                    yield return new JsonToken { Type = JsonToken.TokenType.String, String = sb.ToString() };
                }
                else if (ch == 't' && _Match("rue"))
                {
                    yield return new JsonToken { Type = JsonToken.TokenType.True };
                }
                else if (ch == 'f' && _Match("alse"))
                {
                    yield return new JsonToken { Type = JsonToken.TokenType.False };
                }
                else if (ch == 'n' && _Match("ull"))
                {
                    yield return new JsonToken { Type = JsonToken.TokenType.Null };
                }
            }
        }

        /// <summary>
        /// Reads one character for each expected one and throws JsonParseException naming the first
        /// mismatch; characters already read stay consumed. It never returns false.
        /// </summary>
        bool _Match(string p)
        {
            foreach (var ch in p)
            {
                if (_Read() != ch)
                    throw new JsonParseException("Expected '" + ch + "'");
            }
            return true;
        }
    }

    /// <summary>
    /// Thrown by _Match when a literal's letters don't match.
    /// </summary>
    public class JsonParseException : Exception
    {
        public JsonParseException(string s) : base(s) { }
    }
}
