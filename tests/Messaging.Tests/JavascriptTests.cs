using System;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class JavascriptTests
	{
		const string Constructors = @"
			function Message(type, fields) { this.type = type; this.fields = fields; }
			function Real(v) { this.real = v; }
			function Bytes(v) { this.bytes = v; }
			function Guid(v) { this.guid = v; }
			function Sooid(v) { this.sooid = v; }
			function Integer64(v) { this.long = v; }";

		[Fact]
		public void OutputEvaluatedAsJavascriptGivesTheValues()
		{
			var sw = new System.IO.StringWriter();
			var enc = new JavascriptMessageEncoder(sw);
			enc.EncodeResponse(Samples.Full(), false, 4);
			enc.Close();

			string json = new Jint.Engine().Execute(Constructors).Evaluate("JSON.stringify(" + sw + ")").ToString();

			Assert.Equal("[{\"type\":\"Full\",\"fields\":{\"__isfinal\":false,\"__requestid\":4,\"i\":-42,\"l\":{\"long\":1099511627776},"
				+ "\"d\":{\"real\":2.5},\"b\":true,\"s\":\"a<b & \\\"c\\\"\\n'd'\",\"bytes\":{\"bytes\":\"AAEC+v8=\"},"
				+ "\"g\":{\"guid\":\"0f8fad5bd9cb469fa16570867728950e\"},\"id\":{\"sooid\":\"" + Sooid.Encode(new Sooid(3, "some name")) + "\"},"
				+ "\"o\":{\"x\":1},\"sub\":{\"type\":\"Sub\",\"fields\":{\"y\":\"why\"}}}}]", json);
		}
	}
}
