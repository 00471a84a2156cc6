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
			r.Read();
			r.Read();
			Assert.Equal("A", r.Name);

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
			w.WriteElement(DataType.ElementList, "a", DataType.Int32, "x", 1, DataType.EndOfElementList);
			w.WriteEndElementList();
			Assert.Equal("V1 { a { x 1 } }", Encoding.UTF8.GetString(ms.ToArray()));

			var r = new PELRAVIA.TextReader(new MemoryStream(ms.ToArray()));
			int n = 0;
			while (r.Read())
				n++;
			Assert.Equal(5, n);
		}
	}
}
