using System;
using Messaging;

namespace Messaging.Tests
{
	/// <summary>
	/// Messages shared by the tests, and their comparison through the PELRAVIA text form, which
	/// writes every field's name, kind and value in order.
	/// </summary>
	static class Samples
	{
		public static readonly Guid SomeGuid = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

		public static DynamicMessage Full()
		{
			var m = new DynamicMessage { MessageTypeName = "Full" };
			m.SetField("i", -42);
			m.SetField("l", 1L << 40);
			m.SetField("d", 2.5);
			m.SetField("b", true);
			m.SetField("s", "a<b & \"c\"\n'd'");
			m.SetField("bytes", new byte[] { 0, 1, 2, 250, 255 });
			m.SetField("g", SomeGuid);
			m.SetField("id", new Sooid(3, "some name"));
			m.MakeObjectField("o").SetField("x", 1);
			var sub = new DynamicMessage { MessageTypeName = "Sub" };
			sub.SetField("y", "why");
			m.SetField("sub", sub);
			return m;
		}

		public static string Text(IMessage m)
		{
			return PELRAVIAMessageHelper.EncodeTextMessage(m);
		}

		public static System.IO.Stream Stream(string s)
		{
			return new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(s));
		}
	}
}
