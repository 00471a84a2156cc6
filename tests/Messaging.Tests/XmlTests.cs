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
	}
}
