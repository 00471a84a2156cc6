/*
 * Checks that DynamicMessage keeps fields in the order they were added, that a clone is separate
 * from its source, and how MessageTypeManager.GetInstance chooses an instance for a type name.
 */
using Messaging;
using Xunit;

namespace Messaging.Tests
{
	public class DynamicMessageTests
	{
		[Fact]
		public void FieldsAreWrittenInTheOrderAddedAndACloneIsSeparate()
		{
			var m = Samples.Full();
			m.SetField("i", 7);
			// The float field is absent from both expected texts, so a field of this kind is left
			// out when the message is written.
			m.SetField("dropped", 1.5f);
			// Adding extra to the clone leaves the original's text unchanged, so the two do not
			// share a field list.
			var c = (DynamicMessage)m.Clone();
			c.SetField("extra", 1);

			string fields = "i -42 i 7 l 1099511627776l d 2.5 b t s \"a<b & \\\"c\\\"\\n'd'\" bytes < AAEC+v8= > "
				+ "g 0g0f8fad5b-d9cb-469f-a165-70867728950e id 0s'3:0:some name' o { x 1 } sub:Sub { y \"why\" }";
			Assert.Equal("V1 { Full { " + fields + " } }", PELRAVIAMessageHelper.EncodeCompactTextMessage(m));
			Assert.Equal("V1 { Full { " + fields + " extra 1 } }", PELRAVIAMessageHelper.EncodeCompactTextMessage(c));
		}

		[Fact]
		public void GetInstanceFindsCompiledClassesThenFactoriesElseMakesADynamicMessage()
		{
			Assert.IsType<Ping>(MessageTypeManager.GetInstance("Messaging.Tests.Ping"));

			// The registered factory is used in place of plain construction, which is why X is 99
			// and not 0.
			MessageTypeManager.RegisterCustomInstantiate(typeof(SubPing), () => new SubPing { X = 99 });
			Assert.Equal(99, ((SubPing)MessageTypeManager.GetInstance("Messaging.Tests.SubPing")).X);

			var unknown = Assert.IsType<DynamicMessage>(MessageTypeManager.GetInstance("No.Such.Type"));
			Assert.Equal("No.Such.Type", unknown.MessageTypeName);
			// A name that resolves to a class which is not an IMessage also gives a
			// DynamicMessage.
			Assert.IsType<DynamicMessage>(MessageTypeManager.GetInstance("System.Text.StringBuilder"));
		}
	}
}
