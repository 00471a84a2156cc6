/*
 * Parameterless exception type carrying no message text or extra data.
 */
namespace Messaging
{
	public class MessageFormatException : System.Exception
	{

		public MessageFormatException()
		{
		}
	}
}
