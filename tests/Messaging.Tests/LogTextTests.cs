/*
 * Checks the text forms StringMessageWriter makes for display and for logs, and where Base.Log
 * sends its lines.
 */
using System;
using System.IO;
using Base;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class LogTextTests
	{
		[Fact]
		public void MessagesBecomeVerboseOrOneLineTextWithPasswordsHidden()
		{
			var m = new DynamicMessage { MessageTypeName = "Login" };
			m.SetField("user", "joe");
			m.SetField("Password", "secret");
			m.MakeObjectField("o").SetField("n", 1);

			// The verbose form puts each field on its own indented line, and a field named
			// Password shows <hidden> in both forms.
			Assert.Equal("Login: \n    user: joe\n    Password: <hidden>\n    o: \n       n: 1", StringMessageWriter.MessageToString(m));
			Assert.Equal("Login={ user='joe' Password='<hidden>' o={ n=1 } }", StringMessageWriter.MessageToStringForLog(m));
			// An ICustomLogMessage supplies its own log text, and a nested IPrettyPrintMessage is
			// shown by its ToPrettyString in parentheses.
			Assert.Equal("custom text", StringMessageWriter.MessageToStringForLog(new Custom()));
			Assert.Equal("Messaging.Tests.Ping={ x=1 obj=(pretty 2) }", StringMessageWriter.MessageToStringForLog(new Ping { X = 1, Obj = new Pretty { X = 2 } }));
		}

		[Fact]
		public void LongLogTextIsCutUnlessLoggingToTheConsole()
		{
			var m = new DynamicMessage { MessageTypeName = "Long" };
			m.SetField("s", new string('a', 2000));

			// Without console logging, the 2000-character field cuts the text right after the
			// opening quote, and the text ends in three dots.
			Assert.Equal("Long={ s='...", StringMessageWriter.MessageToStringForLog(m));
			// IsLoggingToConsole is shared by the whole process, so finally resets it for the
			// tests that follow.
			Log.IsLoggingToConsole = true;
			try {
				Assert.Equal("Long={ s='" + new string('a', 2000) + "' }", StringMessageWriter.MessageToStringForLog(m));
			} finally {
				Log.IsLoggingToConsole = false;
			}
		}

		[Fact]
		public void LogLinesGoToTraceOrStandardErrorAndMutedMessagesAreLeftOut()
		{
			string traced = Samples.Logged(() => {
				Log.WriteWarning("careful");
				// A null decoder is enough because this client only sends.
				var client = new MessageClient(null, new PELRAVIAMessageEncoder(new PELRAVIA.BinaryWriter(new MemoryStream())), true);
				client.SendRequest(new Quiet { X = 4 });
				client.SendRequest(new Ping { X = 5 });
			});
			Assert.Contains("WARNING: careful", traced);
			Assert.Contains("TRACE: SENT Messaging.Tests.Ping={ x=5 }", traced);
			// Quiet is an IMutedMessage, so nothing about its send reaches the log.
			Assert.DoesNotContain("Quiet", traced);

			var err = new StringWriter();
			var old = Console.Error;
			// Console.Error is swapped for a StringWriter to capture the line, and it is restored
			// in finally because it is shared.
			Console.SetError(err);
			Log.IsLoggingToConsole = true;
			try {
				Log.WriteError("broken");
			} finally {
				Log.IsLoggingToConsole = false;
				Console.SetError(old);
			}
			// The console form is the level, a colon and the text, followed by a newline.
			Assert.Equal("ERROR: broken" + Environment.NewLine, err.ToString());
		}
	}
}
