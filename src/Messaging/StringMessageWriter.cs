/*
 * Renders a message as text for logs by acting as an IMessageWriter: the message's Serialize calls
 * back into the WriteField overloads, which append each name and value to a length-capped builder.
 * Compact mode puts everything on one line as name=value inside braces and quotes strings. Verbose
 * mode puts each field on its own line, indented three spaces per nesting level. Nested messages
 * recurse through Serialize with depth raised, and Finish closes the top-level brace the
 * constructor opened.
 */
using System;
using System.Linq;
using System.Text;

namespace Messaging
{
	public class StringMessageWriter : IMessageWriter {

		/// <summary>
		/// Once text would reach the cap, it appends three dots and ignores all later input. For
		/// example, with a cap of 1024 and 1020 chars held, appending "hello" gives 1025, which is
		/// not below 1024, so "..." is written instead. Output may therefore run three chars past
		/// the cap.
		/// </summary>
		class LimitedStringBuilder {

			public LimitedStringBuilder() : this (int.MaxValue)
			{
			}

			StringBuilder _sb = new StringBuilder();
			int _maxlen;
			bool _done;

			public LimitedStringBuilder(int maxlen)
			{
				_maxlen = maxlen;
			}

			public void Append(bool b)
			{
				if (_done)
					return;
				Append(b.ToString());
			}

			public void Append(float f)
			{
				if (_done)
					return;
				Append(f.ToString());
			}

			public void Append(double d)
			{
				if (_done)
					return;
				Append(d.ToString());
			}


			public void Append(int i)
			{
				if (_done)
					return;
				Append(i.ToString());
			}

			public void Append(string s)
			{
				if (_done)
					return;

				if (_sb.Length + s.Length < _maxlen)
				{
					_sb.Append(s);
				}
				else
				{
					_done = true;
					_sb.Append("...");
				}
			}

			public void Append(char c)
			{
				if (_done)
					return;

				if (_sb.Length + 1 < _maxlen)
				{
					_sb.Append(c);
				}
				else
				{
					_done = true;
					_sb.Append("...");
				}
			}

			public override string ToString()
			{
				return _sb.ToString();
			}
		}

		LimitedStringBuilder _sb;
		int depth;
		bool _compact;



		public void WriteField(string name, int value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value);
		}

		void Indent(int depth)
		{
			if (_compact)
			{
				_sb.Append(" ");
				return;
			}

			_sb.Append("\n");
			for (int i = 0; i < depth; i++)
				_sb.Append("   ");
			_sb.Append(" ");
		}

		public void WriteField(string name, string value)
		{
			// Any field named Password is masked before the null check, so a null password also
			// shows as <hidden>.
			if (name == "Password")
				value = "<hidden>";
			if (value == null)
				value = "<null>";
			Indent(depth);
			_sb.Append(name);
			_WriteColon();

			if (_compact)
			{
				_sb.Append("'");
				_sb.Append(value.Replace("\n", "\\n").Replace("\r", "\\r"));
				_sb.Append("'");
				return;
			}

			if (!value.Contains("\n"))
			{
				_sb.Append(value);
				return;
			}
			// Multi-line values continue on the following lines, one level deeper than the field
			// name.
			foreach (var s in value.Split('\n'))
			{
				Indent(depth + 1);
				_sb.Append(s);
			}

		}

		public void WriteField(string name, double value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value);
		}

		public void WriteField(string name, byte[] value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			if (value == null)
			{
				_sb.Append("<null bytearray>");
				return;
			}
			_sb.Append(value.Length);
			_sb.Append(" bytes");
		}

		public void WriteField(string name, bool value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value);
		}

		public void WriteField(string name, Sooid value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value.ToStringSafe());
		}

		public void WriteField(string name, Guid value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value.ToString());
		}

		void _WriteColon()
		{
			if (_compact)
			{
				_sb.Append('=');
				return;
			}
			_sb.Append(": ");
		}

		public void WriteField(string name, long value)
		{
			Indent(depth);
			_sb.Append(name);
			_WriteColon();
			_sb.Append(value.ToString());
		}

		public void WriteMessage(string name, IMessage value)
		{
			Indent(depth);
			_sb.Append(name); 
			_sb.Append("[");
			if (value == null)
			{
				_sb.Append("<null message--should not happen>");
			}
			else
			{
				// Compact mode drops a fixed 12-character namespace prefix from type names to
				// shorten log lines.
				if (_compact && value.MessageTypeName.StartsWith("Eldelin.Msg."))
				{
					_sb.Append(value.MessageTypeName.Substring(12));
				}
				else
				{
					_sb.Append(value.MessageTypeName);
				}
			}
			_sb.Append(']');
			_WriteColon();
			if (_compact)
				_sb.Append("{");

			depth++;

			if (value == null)
			{
				_sb.Append("<null message--should not happen>");
			}
			else
			{
				value.Serialize(this);
			}

			depth--;
			if (_compact)
				_sb.Append(" }");

		}

		public void WriteObject(string name, IMessage value)
		{
			Indent(depth);

			_sb.Append(name);

			_WriteColon();

			// Compact mode prints a pretty-printable object as one parenthesised string instead of
			// its fields.
			if (_compact && value is IPrettyPrintMessage)
			{
				_sb.Append('(');
				_sb.Append((value as IPrettyPrintMessage).ToPrettyString());
				_sb.Append(')');
				return;
			}

			if (_compact)
				_sb.Append("{");

			depth++;

			if (value == null)
			{
				_sb.Append("<null message>");
			}
			else
			{
				value.Serialize(this);
			}

			depth--;
			if (_compact)
				_sb.Append(" }");

		}

		public StringMessageWriter(string msgname) : this(msgname, false)
		{
		}

		/// <summary>
		/// Array markers write nothing, so each array element appears as a repeated field with the
		/// same name.
		/// </summary>
		public void BeginArray(string name)
		{
		}

		public void EndArray(string name)
		{
		}

		public void Close()
		{
		}

		public StringMessageWriter(string msgname, bool compact)
		{

			// Console output has no length cap; other logging caps the text at 1024 characters.
			if (Base.Log.IsLoggingToConsole)
			{
				_sb = new LimitedStringBuilder();
			}
			else
			{
				_sb = new LimitedStringBuilder(1024);
			}
			_compact = compact;
			if (msgname.StartsWith("Eldelin.Msg.") && _compact)
				msgname = msgname.Substring(12);
			_sb.Append(msgname);
			_WriteColon();
			if (_compact)
				_sb.Append('{');
			// Starts at depth 1 so that top-level fields are indented one level under the type
			// name.
			depth++;
		}

		public override string ToString()
		{
			return _sb.ToString();
		}

		public static string VerboseMessageToString(IMessage m)
		{
			var sm = new StringMessageWriter(m.MessageTypeName);
			m.Serialize(sm);
			sm.Finish();
			return sm.ToString();
		}

		void Finish()
		{
			if (_compact)
				_sb.Append(" }");
		}

		/// <summary>
		/// Messages that provide their own log format skip serialization entirely.
		/// </summary>
		public static string MessageToStringForLog(IMessage m)
		{
			var cm = m as ICustomLogMessage;
			if (cm != null)
				return cm.ToStringForLog();

			var sm = new StringMessageWriter(m.MessageTypeName, true);
			m.Serialize(sm);

			sm.Finish();
			return sm.ToString();
		}

		/// <summary>
		/// Same as VerboseMessageToString: multi-line output, capped only when not logging to the
		/// console.
		/// </summary>
		public static string MessageToString(IMessage m)
		{
			return VerboseMessageToString(m);
		}
	}
}
