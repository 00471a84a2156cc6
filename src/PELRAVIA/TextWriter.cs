/*
 * Writes named values as text to a stream, with line breaks and indentation when the options ask
 * for them. Each Write method first calls _Indent, which uses _depth to start a line at the
 * current nesting. Element lists and documents raise _depth and WriteEndElementList lowers it, so
 * begin and end calls have to be paired. The static _WriteElement walks a flat sequence of type
 * tags, labels and values and turns it into matching calls on any IWriter, recursing for nested
 * lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Collections;
using Base;

namespace PELRAVIA
{
    /// <summary>
    /// Provides IWriter functionality for writing data in a human-readable text format.
    /// </summary>
    /// <remarks>
    /// Each value is written as a name followed by a white space character and the value.
    /// For example, the following line associates the string value "Resource Manager" with the name hello:
    /// 
    ///   hello "Resource Manager"
    /// 
    /// The value may also be an instance of a certain type, such as a Sooid, or a byte array.
    /// When the prologue is enabled, the output begins with the version token V1
    /// followed by an opening left brace ("{").
    /// </remarks>
    public class TextWriter : IWriter
    {
    	private Stream _s;
    	private StreamWriter _tw;
    	private TextWriterOptions _conf;
    	
    	public TextWriter(Stream s):this(s, TextWriterOptions.Pretty) {
    	}
    	public void Close() {
    		_tw.Close();
    	}
    	public void Flush() {
    		_tw.Flush();
    	}

    	/// <summary>
    	/// Starts at 1 so that top-level values sit one level inside the prologue's opening brace;
    	/// a WriteEndElementList at depth 1 brings it to 0, where the next one throws.
    	/// </summary>
    	private int _depth = 1;
    	public TextWriter(Stream s, TextWriterOptions conf) {
    		_s = s;
    		_conf = conf;
    		_tw = new StreamWriter(_s);
    		_tw.AutoFlush = true;
    		if(conf.Prologue) _tw.Write(@"V1 {");
    	}
    	
    	/// <summary>
    	/// With Indent on, writes Newline and then IndentString once per level, so at depth 2 with
    	/// a two-space string a value starts after a line break and four spaces.
    	/// </summary>
    	private void _Indent()
    	{
    		if (_conf.Indent) {
    			_tw.Write(_conf.Newline);
    			for(int a=0;a<_depth;a++) _tw.Write(_conf.IndentString);
       		}
    	}
    	
        public void WriteBeginElementList(string name)
        {
        	_Indent();
        	_tw.Write(name + ' ' + '{');
        	_depth++;
        }
        public void WriteBeginDocument(string name, uint version)
        {
        	_Indent();
        	_tw.Write(name + 'V' + version + ' ' + '{');
        	_depth++;
        }
        public void WriteEndElementList()
        {
        	if(_depth == 0) throw new InvalidOperationException();
        	_depth--;
        	_Indent();
        	_tw.Write('}');
        }
        public void WriteInt32(string name, int v)
        {
        	_Indent();
        	_tw.Write(name + ' ' + v.ToString(NumberFormatInfo.InvariantInfo));
        }
        public void WriteInt64(string name, long v)
        {
        	_Indent();
        	// Both 64-bit writers add an l suffix, so the value 5 is written as 5l and its text
        	// differs from an Int32 5.
        	_tw.Write(name + ' ' + v.ToString(NumberFormatInfo.InvariantInfo) + 'l');
        }
        public void WriteUInt64(string name, ulong v)
        {
        	_Indent();
        	_tw.Write(name + ' ' + v.ToString(NumberFormatInfo.InvariantInfo) + 'l');
        }
        public void WriteSooid(string name, Sooid v)
        {
        	_Indent();
        	// A Sooid is written as 0s followed by its ToString text in single quotes, for example
        	// 0s'3:0:ab'; a Guid likewise gets 0g before its default text form.
        	_tw.Write(name + ' ' + '0' + 's' + _EscapeString(v.ToString(), '\''));
        }
        public void WriteGuid(string name, Guid v) {
        	_Indent();
        	_tw.Write(name + ' ' + '0' + 'g' + v.ToString());
        }
        public void WriteDouble(string name, double v)
        {
        	_Indent();
        	string fmt;
        	if(v == double.PositiveInfinity) fmt="+inf";
        	else if(v == double.NegativeInfinity) fmt="-inf";
        	else if(double.IsNaN(v)) fmt="nan";
        	else {
	        	fmt = v.ToString(NumberFormatInfo.InvariantInfo).ToLower();
	        	// Finite values use invariant text in lower case, with .0 added when there is
	        	// neither a point nor an exponent: 3.0 prints as 3.0 instead of 3, while 1E+20
	        	// becomes 1e+20 with nothing added.
	        	if(fmt.IndexOf('.') == -1 && fmt.IndexOf('e') == -1)
	        		fmt = fmt + ".0";
        	}
        	
        	_tw.Write(name + ' ' + fmt);
        }
        public void WriteBoolean(string name, bool v)
        {
        	_Indent();
        	_tw.Write(name + ' ' + (v ? 't' : 'f'));
        }
        public void WriteString(string name, string v)
        {
        	_Indent();
        	_tw.Write(name + ' ' + _EscapeString(v, '"'));
        }
		/// <summary>
		/// Wraps s in the given quote and backslash-escapes only CR, LF, tab, backslash and that
		/// quote. For WriteString the text a"b becomes "a\"b", while single quotes pass through
		/// unescaped.
		/// </summary>
		public string _EscapeString(string s, char quote)
		{
			StringBuilder ret = new StringBuilder();
			ret.Append(quote);
			foreach(char c in s) {
				switch(c) {
					case '\r': ret.Append("\\r");break;
					case '\n': ret.Append("\\n");break;
					case '\t': ret.Append("\\t");break;
					case '\\': ret.Append("\\\\");break;
					default:
					if(c == quote)
						ret.Append('\\');// Append escape
					ret.Append(c);
					break;
				}
			}
			ret.Append(quote);
			return ret.ToString();
		}
        public void WriteByteStream(string name, byte[] v, int offset, int length)
        {
			// With indenting on, the Base64 text gets its own lines between < and >, and Convert
			// inserts a line break every 76 characters; otherwise it is one unbroken run.
			Base64FormattingOptions opts = _conf.Indent ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None;
        	_Indent();
        	_tw.Write(name + ' ' + '<');
        	if(_conf.Indent) _tw.Write(_conf.Newline);
        	_tw.Write(Convert.ToBase64String(v, offset, length, opts));
        	if(_conf.Indent) _tw.Write(_conf.Newline);
        	_tw.Write('>');
        }
        public void WriteByteStream(string name, byte[] v)
        {
            WriteByteStream(name, v, 0, v.Length);
        }
        
        public void WriteElement(params object[] l) {
        	_WriteElement(l.GetEnumerator(), false);
        }
        public void _WriteElement(IEnumerator l, bool is_element_list)
        {
        	_WriteElement(this, l, is_element_list);
        }
        /// <summary>
        /// The same for any IWriter, so that BinaryWriter.WriteElement takes the same items.
        /// </summary>
        internal static void _WriteElement(IWriter w, IEnumerator l, bool is_element_list)
        {
        	// Each item is a DataType tag and a label, then a value for scalar types, a version
        	// for Document, or nothing for ElementList, whose entries follow up to an
        	// EndOfElementList tag that has no label. With is_element_list false one item is
        	// written; with true the loop runs until that end tag. For example, ElementList, a,
        	// Int32, n, 1, EndOfElementList writes a {, n 1 and }.
        	do {
	        	l.MoveNext();
	        	DataType ty = (DataType)l.Current;
	        	// This writes the list's closing brace and returns to the list's caller below.
	        	if(ty == DataType.EndOfElementList) {
	        		w.WriteEndElementList();
	        		return;
	        	}
	        	l.MoveNext();
	        	string label = (string)l.Current;
	        	switch(ty) {
		        case DataType.Int32:
		        	l.MoveNext();
		        	w.WriteInt32(label, (int)l.Current);
		        	break;
		        case DataType.Int64:
		        	l.MoveNext();
		        	// An unsigned value keeps its full range through TextWriter's WriteUInt64;
		        	// other writers get the same bits as a long, so ulong.MaxValue arrives as -1.
		        	if(l.Current is ulong && w is TextWriter)
		        		((TextWriter)w).WriteUInt64(label, (ulong)l.Current);
		        	else if(l.Current is ulong)
		        		w.WriteInt64(label, unchecked((long)(ulong)l.Current));
		        	else
		        		w.WriteInt64(label, (long)l.Current);
		        	break;
		        case DataType.Boolean:
		        	l.MoveNext();
		        	w.WriteBoolean(label, (bool)l.Current);
		        	break;
		        case DataType.Double:
		        	l.MoveNext();
		        	w.WriteDouble(label, (double)l.Current);
		        	break;
		        case DataType.Sooid:
			        l.MoveNext();
		        	w.WriteSooid(label, (Sooid)l.Current);
		        	break;
		        case DataType.Guid:
			        l.MoveNext();
		        	w.WriteGuid(label, (Guid)l.Current);
		        	break;
		        case DataType.String:
		        	l.MoveNext();
		        	w.WriteString(label, (string)l.Current);
		        	break;
		        case DataType.ByteStream:
		        	l.MoveNext();
		        	w.WriteByteStream(label, (byte[])l.Current);
		        	break;
		        case DataType.ElementList:
		        	w.WriteBeginElementList(label);
		        	_WriteElement(w, l, true);
		        	break;
		        case DataType.Document:
		        	l.MoveNext();
		        	w.WriteBeginDocument(label, l.Current is uint ? (uint)l.Current : (uint)(int)l.Current);
		        	_WriteElement(w, l, true);
		        	break;
		        }
        	} while(is_element_list);
        }
    }
}
