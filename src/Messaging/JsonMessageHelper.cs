/*
 * Converts a single message to or from JSON text by running the JSON encoder or decoder over an
 * in-memory writer or reader.
 */
using System.IO;

namespace Messaging {
    public static class JsonMessageHelper {

        public static IMessage DecodeTextMessage(string s) {

            var d = new JsonMessageDecoder(new StringReader(s));
            return d.DecodeMessage();
        }

        public static string EncodeTextMessage(IMessage m) {

            StringWriter sw = new StringWriter();
            JsonMessageEncoder e = new JsonMessageEncoder(sw);
            e.EncodeMessage(m);
            e.Close();

            return sw.ToString();
        }
    }
}
