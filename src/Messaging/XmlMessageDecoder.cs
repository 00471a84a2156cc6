/*
 * Reads messages from an XML stream whose root is <messages> and whose children are <message
 * type='...'> elements, each holding one child element per field. The attribute a field element
 * carries, such as integer='3', guid='...' or object='true', gives the value's type. An element
 * with none of them is a string read from its text. The constructors position the reader on the
 * root, and each decode call advances to the next message element and fills it through
 * DecodeIntoMessage, which recurses for nested objects and messages. Fields the message rejects
 * with UnknownFieldException are dropped, and unknown nested message types are logged and skipped.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace Messaging {
    public class XmlMessageDecoder : IMessageDecoder {

        System.Xml.XmlTextReader _r;

        public XmlMessageDecoder(Stream s) {
            this._r = new System.Xml.XmlTextReader(s);

            this._Init();
        }

        public XmlMessageDecoder(Stream s, Encoding e) {
            this._r = new System.Xml.XmlTextReader(new StreamReader(s, e));

            this._Init();
        }

        public XmlMessageDecoder(TextReader r) {
            this._r = new System.Xml.XmlTextReader(r);

            this._Init();
        }

        private void _Init() {

            // With no resolver set, the reader does not fetch external DTDs or entities that the
            // input references.
            this._r.XmlResolver = null;

            // The very first node must be the root element, so the input cannot begin with an XML
            // declaration, a comment or whitespace.
            if (!this._r.Read()) {
                throw new MessageFormatException();
            }

            if (this._r.Name != "messages") {
                throw new MessageFormatException();
            }
        }

        IMessage DecodeCommon(out int requestId, out bool isFinal) {

            bool found;
            string requestidtext;
            IMessage ret;

            isFinal = false;
            requestId = 0;

            // Skips text, whitespace and end tags between messages; reaching the end of input, or
            // finding only the root's end tag, returns null.
            do {

                found = _r.Read();

            } while (found && _r.NodeType != XmlNodeType.Element);

            if (!found) {
                return null;
            }

            if (this._r.NodeType != XmlNodeType.Element) {
                throw new MessageFormatException();
            }

            if (this._r.Name != "message") {
                Base.Log.WriteWarning("_r.Name != Message. Instead is: " + this._r.Name);
                throw new MessageFormatException();
            }

            // Only the exact value "true" marks a response as non-final; a missing attribute means
            // final, which is also what XmlMessageWriter omits.
            isFinal = (this._r.GetAttribute("nonfinal") != "true");

            requestidtext = this._r.GetAttribute("requestid");

            // A missing requestid means 0, the same value the writer leaves out.
            requestId = requestidtext == null ? 0 : int.Parse(requestidtext);

            ret = MessageTypeManager.GetInstance(this._r.GetAttribute("type"));

            if (ret == null) {

                Base.Log.WriteError(string.Format("Invalid Type while decoding message: {0}", this._r.GetAttribute("type")));

                // eat the rest of this message, so we are back in sync with the message stream
                _SkipElement();

                return null;
            }

            DecodeIntoMessage(ret);

            return ret;
        }

        /// <summary>
        /// Reads to the end tag of the element the reader is on, or stays on an empty element,
        /// which has none. The element name and its depth must both match, so a nested element
        /// with the same name does not end the skip early.
        /// </summary>
        void _SkipElement() {

            if (this._r.IsEmptyElement) {
                return;
            }

            string xmlname = this._r.Name;
            int depth = this._r.Depth;

            while (this._r.Read()) {
                if (this._r.NodeType == XmlNodeType.EndElement) {
                    if (this._r.Name == xmlname && this._r.Depth == depth) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads child elements until the end tag named mname appears at the message's own depth,
        /// so a child with that same name does not end the read early.
        /// </summary>
        void DecodeIntoMessage(IMessage m) {

            bool isempty;
            IMessage subm;
            string stype;
            string name;

            string mname = this._r.Name;
            int mdepth = this._r.Depth;

            // An empty message element such as <message type='Ping'/> has no children and no end
            // tag, so the message keeps its defaults.
            isempty = this._r.IsEmptyElement;

            if (isempty) {
                return;
            }

            while (this._r.Read()) {

                // Attributes are checked in a fixed order and the first one present decides the
                // type, so a field element carrying both integer and real is read as an integer.
                if (this._r.NodeType == XmlNodeType.Element) {

                    stype = this._r.GetAttribute("object");

                    if (stype != null) {

                        subm = null;

                        // A nested object the message does not recognise is skipped with its
                        // child elements.
                        try {
                            subm = m.MakeObjectField(this._r.Name);
                        } catch (UnknownFieldException ex) {
                            _SkipElement();
                        }

                        if (subm != null) {
                            // The recursion returns on the nested element's end tag, and the loop
                            // resumes after it.
                            DecodeIntoMessage(subm);
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("messagetype");

                    if (stype != null) {

                        subm = MessageTypeManager.GetInstance(stype);


                        if (subm == null) {

                            Base.Log.WriteError(string.Format("Invalid Type while decoding message: {0}", stype));
                            // eat the rest of this message, so we are back in sync with the message stream
                            _SkipElement();

                            continue;
                        }

                        name = this._r.Name;

                        DecodeIntoMessage(subm);

                        try {
                            // The nested message is created and filled first, so its whole element
                            // is consumed even if the parent then rejects the field.
                            m.SetField(name, subm);
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("integer");

                    if (stype != null) {

                        try {
                            // Leaf values come from the attribute; the element itself is expected
                            // to be empty, as the writer produces it.
                            m.SetField(this._r.Name, int.Parse(stype));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("real");

                    if (stype != null) {

                        try {
                            // Reals are parsed with the invariant culture, which matches the
                            // writer's formatting.
                            m.SetField(this._r.Name, double.Parse(stype, System.Globalization.CultureInfo.InvariantCulture));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("binary");

                    if (stype != null) {

                        name = this._r.Name;

                        // An empty binary element, or one whose first child is not text, becomes a
                        // zero-length array rather than an error; otherwise the text is decoded
                        // from Base64.
                        if (this._r.IsEmptyElement) {

                            try {
                                m.SetField(this._r.Name, new byte[0]);
                            } catch (UnknownFieldException) {
                            }

                            continue;
                        }

                        // Read moves onto the text node. The loop's next Read then reaches the
                        // field's end tag, which is deeper than the message's and so does not end
                        // it.
                        if (this._r.Read() && this._r.NodeType == XmlNodeType.Text) {

                            try {
                                m.SetField(name, Convert.FromBase64String(this._r.Value));
                            } catch (UnknownFieldException) {
                            }

                            continue;
                        }

                        try {
                            m.SetField(name, new byte[0]);
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("integer64");

                    if (stype != null) {

                        try {
                            m.SetField(this._r.Name, long.Parse(stype));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("guid");

                    if (stype != null) {

                        try {
                            // new Guid accepts the 36-character hyphenated form that the writer's
                            // Guid.ToString produces.
                            m.SetField(this._r.Name, new Guid(stype));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("sooid");

                    if (stype != null) {

                        try {
                            m.SetField(this._r.Name, Sooid.Parse(stype));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    stype = this._r.GetAttribute("boolean");

                    if (stype != null) {

                        try {
                            // bool.Parse ignores case, so it accepts the writer's True and False.
                            m.SetField(this._r.Name, bool.Parse(stype));
                        } catch (UnknownFieldException) {
                        }

                        continue;
                    }

                    name = this._r.Name;

                    // An element such as <name/> or <name></name> yields "". After Read the reader
                    // sits on the end tag, which the check below tells from the message's own by depth.
                    if (this._r.IsEmptyElement) {
                        try {
                            m.SetField(this._r.Name, "");
                        } catch (UnknownFieldException) {
                        }
                    } else if (this._r.Read()) {

                        // Whitespace nodes count as content, so a value made only of spaces is
                        // kept.
                        if (this._r.NodeType == XmlNodeType.Text || this._r.NodeType == XmlNodeType.Whitespace || this._r.NodeType == XmlNodeType.SignificantWhitespace) {
                            try {
                                m.SetField(name, this._r.Value);
                            } catch (UnknownFieldException) {
                            }
                        // For some reason sometimes the string is completely empty, not even empty string, GRR!
                        } else {
                            try {
                                m.SetField(name, "");
                            } catch (UnknownFieldException) {
                            }
                        }
                    } else {
                        // If Read fails at end of input, an empty string is still stored; the loop
                        // then ends and the exception below is thrown.
                        try {
                            m.SetField(name, "");
                        } catch (UnknownFieldException) {
                        }
                    }
                }

                // This check runs after every node, including an end tag reached inside a string
                // field, and returns only on the message's own end tag at its own depth.
                if (this._r.NodeType == XmlNodeType.EndElement) {
                    if (this._r.Name == mname && this._r.Depth == mdepth) {
                        return;
                    }
                }

            }

            // Running out of input before the message's end tag means the XML is truncated.
            throw new MessageFormatException();
        }

        #region IMessageDecoder Members

        /// <summary>
        /// All three entry points share DecodeCommon and discard the values they do not return.
        /// </summary>
        public IMessage DecodeResponse(out int requestId, out bool isFinal) {
            return DecodeCommon(out requestId, out isFinal);
        }

        public IMessage DecodeRequest(out int requestId) {
            bool x;
            return DecodeCommon(out requestId, out x);
        }

        public IMessage DecodeMessage() {
            bool x;
            int i;
            return DecodeCommon(out i, out x);
        }

        #endregion
    }
}
