/*
 * Checks the JSON encoder and decoder. It covers a round trip of every field kind with ids and
 * flags on one stream, errors on a bad stream or a null value, and typed keys with missing header
 * keys. It also covers repeated fields, nested messages under one name, and numbers that read the
 * same in any culture.
 */
using System.IO;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class JsonTests
	{
		[Fact]
		public void MessagesOnOneStreamComeBackWithEveryFieldKindTheirIdsAndFlags()
		{
			Samples.CheckStream(w => new JsonMessageEncoder(w), r => new JsonMessageDecoder(r));
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(JsonMessageHelper.DecodeTextMessage(JsonMessageHelper.EncodeTextMessage(Samples.Full()))));
		}

		[Fact]
		public void ABadStreamOrANullValueRaisesJsonParseException()
		{
			// The top level must be an array, so a lone object is refused.
			Assert.Throws<JsonParseException>(() => JsonMessageHelper.DecodeTextMessage("{ \"message:T\": { } }"));
			// An explicit null value is refused even inside a well-formed array.
			Assert.Throws<JsonParseException>(() => JsonMessageHelper.DecodeTextMessage("[{ \"message:T\": { \"a\": null } }]"));
		}

		[Fact]
		public void TypedKeysAndMissingHeaderKeysDecode()
		{
			// A key may carry a type after a colon. With d:real the string 2.5 is read as a
			// double, and a full type name after sub builds that compiled class.
			var dec = new JsonMessageDecoder(new StringReader("[{ \"message:T\": { \"d:real\": \"2.5\", \"sub:Messaging.Tests.Ping\": { \"x\": 4 } } }]"));
			int id;
			bool isFinal;
			var m = dec.DecodeResponse(out id, out isFinal);

			var want = new DynamicMessage { MessageTypeName = "T" };
			want.SetField("d", 2.5);
			want.SetField("sub", new Ping { X = 4 });
			Assert.Equal(Samples.Text(want), Samples.Text(m));
			// When the request-id and final keys are missing, the response decodes with id 0 and
			// final set to true.
			Assert.Equal(0, id);
			Assert.True(isFinal);
		}

		[Fact]
		public void RepeatedFieldsNestedMessagesUnderOneNameAndAVerticalTabComeBack()
		{
			var m = new DynamicMessage { MessageTypeName = "T" };
			m.SetField("y", 1);
			m.SetField("y", 2);
			for (int i = 0; i < 2; i++) {
				var note = new DynamicMessage { MessageTypeName = "Shop.Note" };
				note.SetField("n", i);
				// Two nested messages under the one name Notes must come back as two fields, not
				// as one.
				m.SetField("Notes", note);
			}
			// A vertical tab must be escaped, because JSON strings cannot hold raw control
			// characters.
			m.SetField("s", "a\vb");

			string json = JsonMessageHelper.EncodeTextMessage(m);
			Assert.Contains("\"y\": [1, 2]", json);
			Assert.Equal(Samples.Text(m), Samples.Text(JsonMessageHelper.DecodeTextMessage(json)));
		}

		[Fact]
		public void NumbersAreWrittenAndReadTheSameInAnyCultureAndAtTheEndOfInput()
		{
			// A number that ends the input, with no character after it, must still be lexed.
			var lexer = new JsonLexer(new StringReader("12")).GetEnumerator();
			Assert.True(lexer.MoveNext());
			Assert.Equal(12, lexer.Current.Integer);

			string json = null;
			Samples.InSwedish(() => json = JsonMessageHelper.EncodeTextMessage(Samples.Full()));
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(JsonMessageHelper.DecodeTextMessage(json)));

			Samples.InSwedish(() => {
				// In sv-SE, quoted reals and bare numbers are still read with a point as the
				// decimal separator. 3000000000 is too large for Int32, so it comes back as a
				// double.
				var d = JsonMessageHelper.DecodeTextMessage("[{ \"message:T\": { \"d:real\": \"2.5\", \"e\": 0.5, \"n\": 3000000000 } }]");
				var want = new DynamicMessage { MessageTypeName = "T" };
				want.SetField("d", 2.5);
				want.SetField("e", 0.5);
				want.SetField("n", 3e9);
				Assert.Equal(Samples.Text(want), Samples.Text(d));
			});
		}
	}
}
