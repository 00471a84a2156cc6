/*
 * Checks the PELRAVIA binary form. It covers round trips through byte arrays and streams for plain
 * messages, for requests with ids, and for responses with ids and final flags. It also covers
 * which encoders validate, an Int64 given as a ulong, and input that ends in the middle of a
 * message.
 */
using System.IO;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class PelraviaBinaryTests
	{
		[Fact]
		public void EveryFieldKindComesBackFromTheBinaryForm()
		{
			var m = Samples.Full();
			string want = Samples.Text(m);

			// Comparing the text forms checks every field's name, kind and value, in order.
			Assert.Equal(want, Samples.Text(PELRAVIAMessageHelper.DecodeBinaryMessage(PELRAVIAMessageHelper.EncodeBinaryMessage(m))));
			Assert.Equal(want, Samples.Text(PELRAVIAMessageHelper.DecodeBinaryMessage(new MemoryStream(PELRAVIAMessageHelper.EncodeBinaryMessage(m)))));

			int id;
			bool isFinal;
			var req = PELRAVIAMessageHelper.DecodeBinaryRequest(out id, PELRAVIAMessageHelper.EncodeBinaryRequest(m, 12));
			Assert.Equal(12, id);
			Assert.Equal(want, Samples.Text(req));

			var resp = PELRAVIAMessageHelper.DecodeBinaryResponse(out id, out isFinal, new MemoryStream(PELRAVIAMessageHelper.EncodeBinaryResponse(m, false, 7)));
			Assert.Equal(7, id);
			Assert.False(isFinal);
			Assert.Equal(want, Samples.Text(resp));
		}

		[Fact]
		public void OnlyTheNoValidateFormsEncodeAnInvalidMessage()
		{
			var bad = new Ping { X = -1 };
			// Ping.Validate refuses a negative X with InvalidOperationException, and each
			// validating encoder passes that exception on.
			Assert.Throws<System.InvalidOperationException>(() => PELRAVIAMessageHelper.EncodeBinaryMessage(bad));
			Assert.Throws<System.InvalidOperationException>(() => PELRAVIAMessageHelper.EncodeBinaryRequest(bad, 1));
			Assert.Throws<System.InvalidOperationException>(() => PELRAVIAMessageHelper.EncodeBinaryResponse(bad, true, 1));

			int id;
			bool isFinal;
			// The NoValidate forms write the message anyway and decoding does not reject it, so X
			// comes back as -1.
			Assert.Equal(-1, ((Ping)PELRAVIAMessageHelper.DecodeBinaryMessage(PELRAVIAMessageHelper.EncodeBinaryMessageNoValidate(bad))).X);
			Assert.Equal(-1, ((Ping)PELRAVIAMessageHelper.DecodeBinaryRequest(out id, PELRAVIAMessageHelper.EncodeBinaryRequestNoValidate(bad, 3))).X);
			Assert.Equal(3, id);
			Assert.Equal(-1, ((Ping)PELRAVIAMessageHelper.DecodeBinaryResponse(out id, out isFinal, PELRAVIAMessageHelper.EncodeBinaryResponseNoValidate(bad, false, 4))).X);
			Assert.Equal(4, id);
			Assert.False(isFinal);
		}

		[Fact]
		public void WriteElementTakesAnInt64GivenAsAULong()
		{
			var ms = new MemoryStream();
			// WriteElement takes a DataType, a name and a value in turn. The value here is a
			// ulong, and it must still be written as an Int64.
			new PELRAVIA.BinaryWriter(ms).WriteElement(PELRAVIA.DataType.Int64, "x", 5UL);
			var r = new PELRAVIA.BinaryReader(ms.ToArray());
			// The first Read gives the document that the BinaryWriter's constructor opened.
			r.Read();
			Assert.True(r.Read());
			Assert.Equal(PELRAVIA.DataType.Int64, r.DataType);
			Assert.Equal("x", r.Name);
			Assert.Equal(5L, r.Int64);
		}

		[Fact]
		public void AnEndOfInputInsideAMessageRaisesParseException()
		{
			byte[] b = PELRAVIAMessageHelper.EncodeBinaryMessage(Samples.Full());
			// Cutting the bytes in half ends the input inside a list, which the decoder reports as
			// ParseException.
			Assert.Throws<PELRAVIA.ParseException>(() => PELRAVIAMessageHelper.DecodeBinaryMessage(new MemoryStream(b, 0, b.Length / 2)));
		}
	}
}
