/*
 * Checks that the full sample's text form, read as UTF-8, transcoded to binary and then back to
 * text, reproduces the same text exactly.
 */
using System.IO;
using System.Text;
using PELRAVIA;
using Xunit;

namespace Messaging.Tests
{
	public class TranscodeTests
	{
		[Fact]
		public void TextFormGoesToBinaryAndBack()
		{
			string text = Samples.Text(Samples.Full());

			var bin = new MemoryStream();
			Utils.Transcode(new PELRAVIA.TextReader(new MemoryStream(Encoding.UTF8.GetBytes(text))), new PELRAVIA.BinaryWriter(bin));
			var back = new MemoryStream();
			Utils.Transcode(new PELRAVIA.BinaryReader(bin.ToArray()), new PELRAVIA.TextWriter(back));

			Assert.Equal(text, Encoding.UTF8.GetString(back.ToArray()));
		}
	}
}
