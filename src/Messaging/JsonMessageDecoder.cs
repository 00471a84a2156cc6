/*
 * Reads messages from a JSON array whose elements are envelope objects such as
 * {"message:Ping":{"count":3},"requestid":7,"isfinal":false}, pulling tokens one at a time from a
 * JsonLexer enumerator that every method shares. Each decode call consumes one element:
 * _DecodeCommon reads the envelope keys, _ParseMessage fills a message from its object, and
 * _ParseValue stores one value. _ParseValue relies on a type suffix on the key, such as "id:guid",
 * where plain JSON types are not enough. The three public decode methods differ only in which
 * envelope values they hand back, and a null return means the closing bracket was reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Messaging {

    public class JsonMessageDecoder : IMessageDecoder {

        /// <summary>
        /// Always positioned on the last token consumed; each method advances it with MoveNext and
        /// reads Current.
        /// </summary>
        IEnumerator<JsonToken> _enu;

        public JsonMessageDecoder(Stream s)
            : this(new StreamReader(s)) {

        }

        public JsonMessageDecoder(Stream s, Encoding e)
            : this(new StreamReader(s, e)) {
        }

        /// <summary>
        /// The opening '[' is consumed here, so every later decode call starts just before an
        /// element, the comma before one, or the closing ']'.
        /// </summary>
        public JsonMessageDecoder(TextReader r) {

            _enu = new JsonLexer(r).GetEnumerator();

            if (!_enu.MoveNext()) {
                throw new JsonParseException("Couldn't read");
            }

            if (_enu.Current.Type != JsonToken.TokenType.LBracket) {
                throw new JsonParseException("First token wasn't '['");
            }
        }

        /// <summary>
        /// Defaults apply when the envelope omits a value: request id 0 and final true. Keys other
        /// than message:, requestid and isfinal are not stored, and neither are values of the wrong
        /// token type for those keys.
        /// </summary>
        IMessage _DecodeCommon(out int requestid, out bool isfinal) {

            requestid = 0;
            isfinal = true;

            // A message after the first one follows a comma.
            if (!_enu.MoveNext() || (_enu.Current.Type == JsonToken.TokenType.Comma && !_enu.MoveNext())) {
                throw new JsonParseException("Couldn't read");
            }

            if (_enu.Current.Type == JsonToken.TokenType.RBracket) {
                return null;
            }

            if (_enu.Current.Type != JsonToken.TokenType.LCurly) {
                throw new JsonParseException("expected '{'");
            }

            // gotkey stays true from reading a key until the next comma, and the first token after
            // the key and its colon is taken as the value.
            string key = null;
            bool gotkey = false;
            IMessage ret = null;

            while (true) {

                if (!_enu.MoveNext()) {
                    throw new JsonParseException("Couldn't read");
                }

                if (_enu.Current.Type == JsonToken.TokenType.RCurly) {
                    break;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Colon) {
                    continue;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Comma) {
                    gotkey = false;
                    continue;
                }

                if (gotkey) {

                    // The message type comes from the key suffix: "message:Ping" creates a Ping
                    // instance, and its object is parsed to its closing brace before the envelope
                    // loop continues.
                    if (key.StartsWith("message:") && _enu.Current.Type == JsonToken.TokenType.LCurly) {
                        ret = _ParseMessage(key.Substring("message:".Length));
                    } else if (key == "requestid" && _enu.Current.Type == JsonToken.TokenType.Integer) {
                        requestid = _enu.Current.Integer;
                    } else if (key == "isfinal" && (_enu.Current.Type == JsonToken.TokenType.True || _enu.Current.Type == JsonToken.TokenType.False)) {
                        isfinal = (_enu.Current.Type == JsonToken.TokenType.True);
                    }

                    continue;
                }
                
                if (_enu.Current.Type == JsonToken.TokenType.String) {
                    key = _enu.Current.String;
                    gotkey = true;
                }

            }

            return ret;
        }

        /// <summary>
        /// An unknown type name raises a JsonParseException rather than producing a null message.
        /// </summary>
        IMessage _ParseMessage(string messagetypename) {

            IMessage m = MessageTypeManager.GetInstance(messagetypename);

            if (m == null) {
                throw new JsonParseException("Bad type name: " + messagetypename);
            }

            return _ParseMessage(m);
        }

        /// <summary>
        /// Reads key/value pairs up to the closing brace of the current object. A string token seen
        /// while no key is pending becomes the key, and commas reset it. Array values are
        /// flattened: every element goes to _ParseValue under the same key, so {"tags":["a","b"]}
        /// makes two SetField calls for tags.
        /// </summary>
        IMessage _ParseMessage(IMessage ret) {

            string key = null;
            bool gotkey = false;

            while (true) {

                if (!_enu.MoveNext()) {
                    throw new JsonParseException("Couldn't read");
                }

                if (_enu.Current.Type == JsonToken.TokenType.RCurly) {
                    break;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Comma) {
                    gotkey = false;
                    continue;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Colon) {
                    continue;
                }

                if (!gotkey) {

                    if (_enu.Current.Type == JsonToken.TokenType.String) {
                        key = _enu.Current.String;
                        gotkey = true;
                    }

                    continue;
                }

                if (_enu.Current.Type == JsonToken.TokenType.LBracket) {

                    // _ParseValue consumes nested objects inside the array whole, so the next
                    // token seen here is a comma or the closing bracket.
                    while (true) {

                        if (!_enu.MoveNext()) {
                            throw new JsonParseException("Couldn't read");
                        }

                        if (_enu.Current.Type == JsonToken.TokenType.RBracket) {
                            break;
                        }

                        if (_enu.Current.Type == JsonToken.TokenType.Comma) {
                            continue;
                        }

                        _ParseValue(key, ret);

                    }

                    continue;
                }

                _ParseValue(key, ret);

            }

            return ret;
        }

        /// <summary>
        /// Accepts three spellings of a GUID. The first is 22 to 24 characters of Base64 for the 16
        /// GUID bytes, with '-' replaced by '/' and missing '=' padding restored. The other two are
        /// 32 or 36 characters handed to the Guid string parser. For example, a 22-character Base64
        /// id gains "==" and is decoded as 24 characters. Any other length throws.
        /// </summary>
        public static Guid _DecodeGUID(string id) {

            switch (id.Length) {

                case 22:
                    return _DecodeGUID(id + "==");

                case 23:
                    return _DecodeGUID(id + "=");


                case 24:
                    try {
                        return new Guid(Convert.FromBase64String(id.Replace("-", "/")));
                    } catch (Exception ex) {
                        throw new Exception("UID {" + id + "} is not a base64 encoded GUID");
                    }

                case 32:
                    try {
                        return new Guid(id);
                    } catch (Exception ex) {
                        throw new Exception("UID {" + id + "} is not a GUID (but is 32 chars)");
                    }

                case 36:
                    try {
                        return new Guid(id);
                    } catch (Exception ex) {
                        throw new Exception("UID {" + id + "} is not a GUID (but is 36 chars)");
                    }

                default:
                    throw new Exception("UID {" + id + "} is not a GUID (len is " + id.Length + ")");
            }
        }

        void _ParseValue(string key, IMessage ret) {

            // key might have type modifier

            if (key.Contains(":")) {

                // A suffixed key is split into field name and type, so "id:guid" gives field id
                // and type guid; a key with more than one colon is rejected.
                string[] parts = key.Split(':');

                if (parts.Length != 2) {
                    throw new JsonParseException("Bad key: " + key);
                }

                key = parts[0];

                string type = parts[1];

                // A string value with a suffix is converted according to that suffix, and an
                // unknown suffix throws. real is parsed with the invariant culture, so its decimal
                // separator is a dot.
                if (_enu.Current.Type == JsonToken.TokenType.String) {

                    switch (type) {

                        case "bytestream":
                            ret.SetField(key, Convert.FromBase64String(_enu.Current.String));
                            return;

                        case "guid":
                            ret.SetField(key, _DecodeGUID(_enu.Current.String));
                            return;

                        case "sooid":
                            ret.SetField(key, Sooid.Decode(_enu.Current.String));
                            return;

                        case "long":
                            ret.SetField(key, long.Parse(_enu.Current.String));
                            return;

                        case "real":
                            ret.SetField(key, double.Parse(_enu.Current.String, System.Globalization.CultureInfo.InvariantCulture));
                            return;
                    }

                    throw new JsonParseException("Invalid type: " + type);
                }

                // For an object value, the suffix is a message type name, and the object becomes a
                // new message of that type stored in the field.
                if (_enu.Current.Type == JsonToken.TokenType.LCurly) {
                    ret.SetField(key, _ParseMessage(type));
                    return;
                }

            } else {

                // An unsuffixed object is filled in place as an object field that the parent
                // creates.
                if (_enu.Current.Type == JsonToken.TokenType.LCurly) {
                    _ParseMessage(ret.MakeObjectField(key));
                    return;
                }



                if (_enu.Current.Type == JsonToken.TokenType.String) {
                    ret.SetField(key, _enu.Current.String);
                    return;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Integer) {
                    ret.SetField(key, _enu.Current.Integer);
                    return;
                }

                if (_enu.Current.Type == JsonToken.TokenType.Double) {
                    ret.SetField(key, _enu.Current.Double);
                    return;
                }

                if (_enu.Current.Type == JsonToken.TokenType.True) {
                    ret.SetField(key, true);
                    return;
                }

                if (_enu.Current.Type == JsonToken.TokenType.False) {
                    ret.SetField(key, false);
                    return;
                }

                // null is rejected outright; any other unlisted token type reaches the end without
                // setting a field.
                if (_enu.Current.Type == JsonToken.TokenType.Null) {
                    throw new JsonParseException("JSON Messages can't contain null");
                }
            }
        }


        /// <summary>
        /// All three decode methods read the same envelope; they differ only in which values they
        /// return.
        /// </summary>
        public IMessage DecodeResponse(out int requestId, out bool isFinal) {
            return _DecodeCommon(out requestId, out isFinal);
        }
        public IMessage DecodeRequest(out int requestId) {
            bool isFinal;
            return _DecodeCommon(out requestId, out isFinal);
        }
        public IMessage DecodeMessage() {
            bool isFinal;
            int requestId;
            return _DecodeCommon(out requestId, out isFinal);
        }


    }
}
