using System;
using System.Diagnostics;

namespace Base
{
	/// <summary>
	/// The message layer's log. While IsLoggingToConsole is set, each line goes to the console's
	/// standard error with its level; otherwise it goes to System.Diagnostics.Trace with its level
	/// as the category.
	/// </summary>
	public static class Log
	{
		public static bool IsLoggingToConsole { get; set; }

		public static void WriteTrace(string s)
		{
			_Write("TRACE", s);
		}

		public static void WriteWarning(string s)
		{
			_Write("WARNING", s);
		}

		public static void WriteError(string s)
		{
			_Write("ERROR", s);
		}

		static void _Write(string level, string s)
		{
			if (IsLoggingToConsole)
				Console.Error.WriteLine(level + ": " + s);
			else
				Trace.WriteLine(s, level);
		}
	}
}
