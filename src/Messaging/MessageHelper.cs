/*
 * Muted messages, those implementing IMutedMessage, are left out of trace logs.
 */
namespace Messaging
{
	public static class MessageHelper
	{
		public static bool IsMuted(IMessage m)
		{
			return m is IMutedMessage;
		}
	}
}
