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
	}
}
