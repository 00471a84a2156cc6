/*
 * Checks that EnumHelper.SetFieldParse maps a known name to its member and an unknown name to
 * Messaging_Unknown.
 */
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class EnumHelperTests
	{
		enum Color { Red, Green, Messaging_Unknown }

		[Fact]
		public void AnUnknownNameIsKeptAndGivesMessagingUnknown()
		{
			DynamicMessage kept = null;
			Assert.Equal(Color.Green, EnumHelper.SetFieldParse("c", typeof(Color), "Green", ref kept));
			Assert.Null(kept);

			// For the unknown name, kept goes from null to a message that holds field c with its
			// original text.
			Assert.Equal(Color.Messaging_Unknown, EnumHelper.SetFieldParse("c", typeof(Color), "Purple", ref kept));
			Assert.Contains("c \"Purple\"", Samples.Text(kept));
		}
	}
}
