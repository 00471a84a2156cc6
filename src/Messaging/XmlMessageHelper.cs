/*
 * Converts a message to or from an XML string; encoding closes the encoder before the written text
 * is read back.
 */
using System.IO;

namespace Messaging
{
	public static class XmlMessageHelper
	{
		public static IMessage DecodeTextMessage(string s)
		{
			var sr = new StringReader(s);
			return new XmlMessageDecoder(sr).DecodeMessage();
		}

		public static string EncodeTextMessage(IMessage m)
		{
			var sw = new StringWriter();
			var enc = new XmlMessageEncoder(sw);

			enc.EncodeMessage(m);
			enc.Close();

			return sw.ToString();
		}
	}
}
