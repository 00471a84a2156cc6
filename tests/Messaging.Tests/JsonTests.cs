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
			var sw = new StringWriter();
			var enc = new JsonMessageEncoder(sw);
			enc.EncodeResponse(Samples.Full(), false, 9);
			enc.EncodeRequest(new DynamicMessage { MessageTypeName = "Ping" }, 10);
			enc.Close();

			var dec = new JsonMessageDecoder(new StringReader(sw.ToString()));
			int id;
			bool isFinal;
			var first = dec.DecodeResponse(out id, out isFinal);
			Assert.Equal(9, id);
			Assert.False(isFinal);
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(first));
			Assert.Equal("Ping", dec.DecodeRequest(out id).MessageTypeName);
			Assert.Equal(10, id);
			Assert.Null(dec.DecodeMessage());
		}
	}
}
