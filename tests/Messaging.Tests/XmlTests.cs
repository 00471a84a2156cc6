/*
 * Tests the XML message encoder and decoder: several messages on one stream, defaults for missing
 * attributes, the required messages root, skipping of unknown and same-named elements, and reals
 * written and read under another culture.
 */
using System.IO;
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class XmlTests
	{
		[Fact]
		public void MessagesOnOneStreamComeBackWithEveryFieldKindTheirIdsAndFlags()
		{
			Samples.CheckStream(w => new XmlMessageEncoder(w), r => new XmlMessageDecoder(r));
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(XmlMessageHelper.DecodeTextMessage(XmlMessageHelper.EncodeTextMessage(Samples.Full()))));
		}

		[Fact]
		public void MissingAttributesAndEmptyElementsTakeTheirDefaults()
		{
			// Neither the message nor its fields carry any attributes, so the checks below expect
			// an id of 0, a final flag of true and empty-string fields.
			var dec = new XmlMessageDecoder(new StringReader("<messages><message type='T'><e /><f></f></message></messages>"));
			int id;
			bool isFinal;
			var m = dec.DecodeResponse(out id, out isFinal);

			var want = new DynamicMessage { MessageTypeName = "T" };
			want.SetField("e", "");
			want.SetField("f", "");
			Assert.Equal(Samples.Text(want), Samples.Text(m));
			Assert.Equal(0, id);
			Assert.True(isFinal);
		}

		[Fact]
		public void AStreamThatDoesNotOpenWithMessagesRaisesMessageFormatException()
		{
			Assert.Throws<MessageFormatException>(() => XmlMessageHelper.DecodeTextMessage("<message type='T'></message>"));
		}

		[Fact]
		public void UnknownAndSameNamedElementsAreReadOnlyToTheirOwnEnd()
		{
			// With a factory returning null registered for System.Uri, the first message below is
			// expected to decode to null.
			MessageTypeManager.RegisterCustomInstantiate(typeof(System.Uri), () => null);
			// The nested object element holds its own x, so Ping.X must come out as the outer 3; a
			// child element named message must not end the third message early.
			var dec = new XmlMessageDecoder(new StringReader("<messages><message type='System.Uri'/><message type='Messaging.Tests.Ping'>"
				+ "<sub messagetype='System.Uri'/><x integer='3'/><o object='true'><x integer='5'/></o></message>"
				+ "<message type='T'><message>t</message><after>y</after></message></messages>"));

			Assert.Null(dec.DecodeMessage());
			Assert.Equal(3, ((Ping)dec.DecodeMessage()).X);
			var want = new DynamicMessage { MessageTypeName = "T" };
			want.SetField("message", "t");
			want.SetField("after", "y");
			Assert.Equal(Samples.Text(want), Samples.Text(dec.DecodeMessage()));
		}

		[Fact]
		public void RealsAreWrittenAndReadTheSameInAnyCulture()
		{
			string xml = null;
			// The XML encoded inside Samples.InSwedish must decode back to the full sample, and
			// below, a point-separated real must still read as 2.5 there.
			Samples.InSwedish(() => xml = XmlMessageHelper.EncodeTextMessage(Samples.Full()));
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(XmlMessageHelper.DecodeTextMessage(xml)));

			var m = new DynamicMessage { MessageTypeName = "T" };
			m.SetField("d", 2.5);
			Samples.InSwedish(() => Assert.Equal(Samples.Text(m), Samples.Text(XmlMessageHelper.DecodeTextMessage("<messages><message type='T'><d real='2.5'/></message></messages>"))));
		}
	}
}
