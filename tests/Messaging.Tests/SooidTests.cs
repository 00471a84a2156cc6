/*
 * Checks that a Sooid comes back unchanged from its text, hex and byte-array forms, that equality,
 * hashing and ordering agree, and that malformed hex is rejected.
 */
using System;
using Xunit;

namespace Messaging.Tests
{
	public class SooidTests
	{
		[Fact]
		public void SooidsComeBackFromTheirTextAndHexFormsAndCompare()
		{
			// Covers a Guid, a long, a five-byte string, a string past sixteen bytes, a three-byte
			// array and a twenty-byte array.
			var all = new[] {
				new Sooid(1, Samples.SomeGuid),
				new Sooid(1, 0x0102030405060708L),
				new Sooid(1, "short"),
				new Sooid(1, "a string longer than sixteen bytes"),
				new Sooid(1, new byte[] { 1, 2, 3 }),
				new Sooid(1, new byte[20]),
			};
			// Each form must give back an equal Sooid with the same hash, and CompareTo must
			// report zero, so equality and ordering agree.
			foreach (var s in all) {
				Assert.Equal(s, Sooid.Parse(s.ToString()));
				Assert.Equal(s, Sooid.Decode(s.Encode()));
				Assert.Equal(s, new Sooid(s.ToArray()));
				Assert.Equal(s.GetHashCode(), Sooid.Parse(s.ToString()).GetHashCode());
				Assert.Equal(0, s.CompareTo(Sooid.Decode(s.Encode())));
			}
			Assert.Equal(Samples.SomeGuid, all[0].GuidData);
			Assert.Equal(0x0102030405060708L, all[1].LongData);
			Assert.Equal("a string longer than sixteen bytes", all[3].StringData);
			// The same string under type 2 must differ in both equality and hash, so the type is
			// part of both.
			Assert.NotEqual(all[2], new Sooid(2, "short"));
			Assert.NotEqual(all[2].GetHashCode(), new Sooid(2, "short").GetHashCode());
		}

		[Fact]
		public void DecodeTakesLowercaseHexOfEvenLengthOnly()
		{
			// Decode must reject this hex once it is uppercased, and again once one character is
			// dropped to make its length odd.
			string hex = new Sooid(1, "zz").Encode();
			Assert.Throws<FormatException>(() => Sooid.Decode(hex.ToUpperInvariant()));
			Assert.Throws<FormatException>(() => Sooid.Decode(hex.Substring(1)));
		}

		[Fact]
		public void OrderGoesByTypeThenDataTypeThenLength()
		{
			// Type ranks first, then data kind (string before Guid before byte array), then
			// length, so "zz" precedes "aaa"; only equal lengths fall through to a byte
			// comparison.
			Assert.True(new Sooid(1, "zzzz").CompareTo(new Sooid(2, "a")) < 0);
			Assert.True(new Sooid(1, "zzzz").CompareTo(new Sooid(1, Samples.SomeGuid)) < 0);
			Assert.True(new Sooid(1, Samples.SomeGuid).CompareTo(new Sooid(1, new byte[] { 0 })) < 0);
			Assert.True(new Sooid(1, "zz").CompareTo(new Sooid(1, "aaa")) < 0);
			Assert.True(new Sooid(1, "b").CompareTo(new Sooid(1, "a")) > 0);
		}
	}
}
