/*
 * Checks PELRAVIAMessageHelper's identity test and hash on equal, changed and reordered messages.
 */
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class EqualityTests
	{
		[Fact]
		public void EqualMessagesAreIdenticalAndHashAlike()
		{
			Assert.True(PELRAVIAMessageHelper.MessagesAreIdentical(Samples.Full(), Samples.Full()));
			Assert.Equal(PELRAVIAMessageHelper.HashMessage(Samples.Full()), PELRAVIAMessageHelper.HashMessage(Samples.Full()));

			var other = Samples.Full();
			// SetField adds a second i after -42 instead of replacing it, and that extra field
			// alone makes the messages differ.
			other.SetField("i", 1);
			Assert.False(PELRAVIAMessageHelper.MessagesAreIdentical(Samples.Full(), other));
			Assert.NotEqual(PELRAVIAMessageHelper.HashMessage(Samples.Full()), PELRAVIAMessageHelper.HashMessage(other));

			var xy = new DynamicMessage { MessageTypeName = "T" };
			xy.SetField("x", 1);
			xy.SetField("y", 2);
			var yx = new DynamicMessage { MessageTypeName = "T" };
			yx.SetField("y", 2);
			yx.SetField("x", 1);
			// Field order counts: the same fields added in a different order are not identical.
			Assert.False(PELRAVIAMessageHelper.MessagesAreIdentical(xy, yx));
		}
	}
}
