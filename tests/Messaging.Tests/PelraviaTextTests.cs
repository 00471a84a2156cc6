/*
 * Checks PELRAVIA.TextReader and TextWriter directly. It covers moving through nested lists with
 * Skip, Mark and ReadUntilMarker, and the number of elements WriteElement produces. It also covers
 * round trips of the pretty and compact forms, special and tagged literals, and the refusal of bad
 * numbers and of other document versions.
 */
using System;
using System.IO;
using System.Text;
using Messaging;
using PELRAVIA;
using Xunit;

namespace Messaging.Tests
{
	public class PelraviaTextTests
	{
		[Fact]
		public void SkipGoesToTheEndOfItsOwnList()
		{
			var r = new PELRAVIA.TextReader(Samples.Stream("V1 { A { x 1 B { y 2 } z 3 } C { w 4 } }"));
			// The first Read gives the V1 document and the second gives the list A.
			r.Read();
			r.Read();
			Assert.Equal("A", r.Name);

			// Skip from A passes over the nested B and the rest of A's fields, so the next Read
			// lands on C.
			Assert.True(r.Skip());
			Assert.True(r.Read());
			Assert.Equal(DataType.ElementList, r.DataType);
			Assert.Equal("C", r.Name);
		}

		[Fact]
		public void WriteElementClosesEachListOnce()
		{
			var ms = new MemoryStream();
			var w = new PELRAVIA.TextWriter(ms, TextWriterOptions.Compact);
			// WriteElement's own EndOfElementList closes a, and the extra WriteEndElementList
			// closes the document the constructor opened, which gives balanced braces.
			w.WriteElement(DataType.ElementList, "a", DataType.Int32, "x", 1, DataType.EndOfElementList);
			w.WriteEndElementList();
			Assert.Equal("V1 { a { x 1 } }", Encoding.UTF8.GetString(ms.ToArray()));

			var r = new PELRAVIA.TextReader(new MemoryStream(ms.ToArray()));
			int n = 0;
			while (r.Read())
				n++;
			// The five reads are the document, a, x, the end of a and the end of the document.
			Assert.Equal(5, n);
		}

		[Fact]
		public void MessagesComeBackFromThePrettyAndCompactTextForms()
		{
			var m = Samples.Full();
			string pretty = PELRAVIAMessageHelper.EncodeTextMessage(m);

			// pretty is the expected text each time, so the compact form and the stream must
			// decode to the same message.
			Assert.Equal(pretty, Samples.Text(PELRAVIAMessageHelper.DecodeTextMessage(pretty)));
			Assert.Equal(pretty, Samples.Text(PELRAVIAMessageHelper.DecodeTextMessage(PELRAVIAMessageHelper.EncodeCompactTextMessage(m))));
			var ms = new MemoryStream();
			PELRAVIAMessageHelper.EncodeTextMessageToStream(m, ms);
			ms.Position = 0;
			Assert.Equal(pretty, Samples.Text(PELRAVIAMessageHelper.DecodeTextMessage(ms)));
		}

		[Fact]
		public void SpecialAndTaggedLiteralsReadBack()
		{
			// +inf, -inf and nan are doubles, 0x1F is hexadecimal for 31, a trailing l makes an
			// Int64, 0g starts a Guid, and 0s starts a quoted Sooid.
			var r = new PELRAVIA.TextReader(Samples.Stream("V1 { a +inf b -inf c nan d 0x1F e 12l g 0g0f8fad5b-d9cb-469f-a165-70867728950e s 0s'3:0:x' }"));
			r.Read();
			// Reading the document element gives DocumentVersion 1 from V1.
			Assert.Equal(1u, r.DocumentVersion);
			r.Read();
			Assert.Equal(double.PositiveInfinity, r.Double);
			r.Read();
			Assert.Equal(double.NegativeInfinity, r.Double);
			r.Read();
			Assert.True(double.IsNaN(r.Double));
			r.Read();
			Assert.Equal(31, r.Int32);
			r.Read();
			Assert.Equal(12L, r.Int64);
			r.Read();
			Assert.Equal(Samples.SomeGuid, r.Guid);
			r.Read();
			Assert.Equal(new Sooid(3, "x"), r.Sooid);
		}

		[Fact]
		public void BadNumbersAndOtherVersionsAreRefused()
		{
			// A number with two points, and one with digits after the l, are each refused on the
			// Read that reaches them.
			foreach (var bad in new[] { "V1 { a 1.2.3 }", "V1 { a 12l3 }" }) {
				var r = new PELRAVIA.TextReader(Samples.Stream(bad));
				r.Read();
				Assert.Throws<ParseException>(() => r.Read());
			}
			// Only version 1 is accepted, so V2 fails on the first Read.
			Assert.Throws<InvalidDocumentVersionException>(() => new PELRAVIA.TextReader(Samples.Stream("V2 { }")).Read());
		}

		[Fact]
		public void ReadUntilMarkerStopsAtTheEndOfTheMarkedList()
		{
			var r = new PELRAVIA.TextReader(Samples.Stream("V1 { A { x 1 B { y 2 } } C 3 }"));
			r.Read();
			r.Read();
			// Mark records the position at A. ReadUntilMarker then returns true for x, B, y, the
			// end of B and the end of A, and false after that.
			r.Mark();
			int n = 0;
			while (r.ReadUntilMarker())
				n++;
			Assert.Equal(5, n);
			// After the marked list ends, the next Read goes on to C.
			r.Read();
			Assert.Equal("C", r.Name);
		}

		[Fact]
		public void NumbersRightBeforeABraceOrWrittenInAnyCultureAndUnknownTypedListsAreRead()
		{
			// Numbers right before a closing brace, as in 0x1F} and 3}, end at the brace. The
			// lists written as y:Sub and v:Sub carry a type name, and X still comes out as 3.
			var m = PELRAVIAMessageHelper.DecodeTextMessage("V1 { Messaging.Tests.Ping { y:Sub { w 0x1F} v:Sub { z 0} x 3} }");
			Assert.Equal(3, ((Ping)m).X);
			string text = null;
			// Text encoded in sv-SE must still decode to the same message in the current culture.
			Samples.InSwedish(() => text = Samples.Text(Samples.Full()));
			Assert.Equal(Samples.Text(Samples.Full()), Samples.Text(PELRAVIAMessageHelper.DecodeTextMessage(text)));

			var r = new PELRAVIA.TextReader(Samples.Stream("V1 { a { b 1} c 2 }"));
			r.Read();
			r.Read();
			// Skip must stop at the brace right after 1 and not also consume c.
			r.Skip();
			Assert.True(r.Read());
			Assert.Equal("c", r.Name);
		}
	}
}
