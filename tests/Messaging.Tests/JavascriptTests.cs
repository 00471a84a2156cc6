/*
 * Checks the Javascript encoder by running its output in the Jint engine after defining the
 * constructors that output calls. Each result is turned back into JSON text for comparison. The
 * decoder is checked on its tagged request form, on malformed input and on empty input.
 */
using System;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class JavascriptTests
	{
		/// <summary>
		/// The encoder's output calls these constructors to tag values that plain JSON cannot tell
		/// apart: a double, bytes, a Guid, a Sooid and a 64-bit integer. Each constructor only
		/// stores its argument.
		/// </summary>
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
			// A response carries its final flag and its request id as the __isfinal and
			// __requestid fields, ahead of the message's own fields.
			enc.EncodeResponse(Samples.Full(), false, 4);
			// Close writes the array's closing bracket.
			enc.Close();

			string json = new Jint.Engine().Execute(Constructors).Evaluate("JSON.stringify(" + sw + ")").ToString();

			Assert.Equal("[{\"type\":\"Full\",\"fields\":{\"__isfinal\":false,\"__requestid\":4,\"i\":-42,\"l\":{\"long\":1099511627776},"
				+ "\"d\":{\"real\":2.5},\"b\":true,\"s\":\"a<b & \\\"c\\\"\\n'd'\",\"bytes\":{\"bytes\":\"AAEC+v8=\"},"
				+ "\"g\":{\"guid\":\"0f8fad5bd9cb469fa16570867728950e\"},\"id\":{\"sooid\":\"" + Sooid.Encode(new Sooid(3, "some name")) + "\"},"
				+ "\"o\":{\"x\":1},\"sub\":{\"type\":\"Sub\",\"fields\":{\"y\":\"why\"}}}}]", json);
		}

		[Fact]
		public void RealsAreWrittenAndReadTheSameInAnyCulture()
		{
			var sw = new System.IO.StringWriter();
			Samples.InSwedish(() => new JavascriptMessageEncoder(sw).EncodeMessage(Samples.Full()));
			// The encoder is not closed here, so the array is still open and the script adds the
			// closing ] itself.
			Assert.Equal("-42 2.5", new Jint.Engine().Execute(Constructors).Evaluate("var f = (" + sw + "])[0].fields; f.i + ' ' + f.d.real").ToString());

			int id;
			// On the decoding side, a real in exponent form such as 2.5e-7 must come back as the
			// same double.
			var d = new JavascriptMessageDecoder(new System.IO.StringReader("1:m1:T1:dr2.5e-7:e")).DecodeRequest(out id);
			var want = new DynamicMessage { MessageTypeName = "T" };
			want.SetField("d", 2.5e-7);
			Assert.Equal(Samples.Text(want), Samples.Text(d));
		}

		[Fact]
		public void ARepeatedFieldBecomesAnArray()
		{
			var m = new DynamicMessage { MessageTypeName = "T" };
			m.SetField("y", 1);
			m.SetField("y", 2);
			var sw = new System.IO.StringWriter();
			var enc = new JavascriptMessageEncoder(sw);
			enc.EncodeMessage(m);
			enc.Close();

			Assert.Equal("[1,2]", new Jint.Engine().Execute(Constructors).Evaluate("JSON.stringify(" + sw + "[0].fields.y)").ToString());
		}

		[Fact]
		public void DecoderReadsTheTaggedRequestForm()
		{
			string hex = Sooid.Encode(new Sooid(3, "x"));
			// Names and type names are written as a length, a colon and that many characters, as
			// in 4:Ping. The Sooid's length is computed from its encoded text.
			var dec = new JavascriptMessageDecoder(new System.IO.StringReader("5:m4:Ping1:xi3:1:ss5:hello1:bbt1:rr2.5:1:l61099511627776:"
				+ "1:gg32:0f8fad5bd9cb469fa16570867728950e1:BB8:AAEC+v8=2:idS" + hex.Length + ":" + hex
				+ "1:oo1:yi1:e3:subm3:Sub1:yi2:e1:aai1:i2:ee"));
			int id;
			var m = dec.DecodeRequest(out id);

			var want = new DynamicMessage { MessageTypeName = "Ping" };
			want.SetField("x", 3);
			want.SetField("s", "hello");
			want.SetField("b", true);
			want.SetField("r", 2.5);
			want.SetField("l", 1L << 40);
			want.SetField("g", Samples.SomeGuid);
			want.SetField("B", new byte[] { 0, 1, 2, 250, 255 });
			want.SetField("id", new Sooid(3, "x"));
			want.MakeObjectField("o").SetField("y", 1);
			var sub = new DynamicMessage { MessageTypeName = "Sub" };
			sub.SetField("y", 2);
			want.SetField("sub", sub);
			// The list under a becomes two separate a fields, just as two SetField calls would
			// give.
			want.SetField("a", 1);
			want.SetField("a", 2);
			// DecodeRequest hands back the id from the start of the input, here 5, through its out
			// parameter.
			Assert.Equal(5, id);
			Assert.Equal(Samples.Text(want), Samples.Text(m));
		}

		[Fact]
		public void MalformedRequestsRaiseFormatExceptionAndACleanEndGivesNull()
		{
			int id;
			// Each kind of malformed input must raise FormatException, not some other exception
			// and not a partial message.
			foreach (var bad in new[] { "1:m1:T1:xz", "1:m-1:", "1:m1:T1:xi3:" })
				Assert.Throws<FormatException>(() => new JavascriptMessageDecoder(new System.IO.StringReader(bad)).DecodeRequest(out id));

			// Empty input is a clean end: DecodeRequest returns null and sets id to -1.
			Assert.Null(new JavascriptMessageDecoder(new System.IO.StringReader("")).DecodeRequest(out id));
			Assert.Equal(-1, id);
		}
	}
}
