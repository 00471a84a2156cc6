/*
 * Output layout settings: newline text, indent string, an indent switch and a prologue switch.
 */
namespace PELRAVIA {
	public class TextWriterOptions {
		/// <summary>
		/// The presets are shared instances with setters, so changing one changes it everywhere.
		/// Compact swaps newlines for spaces and drops indent text but leaves Indent true.
		/// </summary>
		private static TextWriterOptions __compact = new TextWriterOptions { Newline = " ", IndentString = "" };
		private static TextWriterOptions __pretty = new TextWriterOptions();

		bool _indent = true;
		string _newline = "\n";
		string _indentstring = "    ";
		bool _prologue = true;
		
		public TextWriterOptions() { 
		}
		
		public bool Prologue {
			get { return _prologue; }
			set { _prologue = value; }
		}

		public string Newline {
			get { return _newline; }
			set { _newline = value; }
		}

		public bool Indent {
			get { return _indent; }
			set { _indent = value; }
		}

		public string IndentString {
			get { return _indentstring; }
			set { _indentstring = value; }
		}
		
		public static TextWriterOptions Compact {
			get { return __compact; }
		}

		public static TextWriterOptions Pretty {
			get { return __pretty; }
		}
	}

}
