using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Messaging;
using Xunit;

// Base.Log.IsLoggingToConsole, Console.Error and the Trace listeners are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

		/// <summary>
		/// Encodes a response (id 9, not final) and a request (id 10) on one stream and checks that
		/// both come back, followed by the stream's end.
		/// </summary>
		public static void CheckStream(Func<TextWriter, IMessageEncoder> encoder, Func<TextReader, IMessageDecoder> decoder)
		{
			var sw = new StringWriter();
			var enc = encoder(sw);
			enc.EncodeResponse(Full(), false, 9);
			enc.EncodeRequest(new Ping { X = 3 }, 10);
			enc.Close();

			var dec = decoder(new StringReader(sw.ToString()));
			int id;
			bool isFinal;
			var first = dec.DecodeResponse(out id, out isFinal);
			Assert.Equal(9, id);
			Assert.False(isFinal);
			Assert.Equal(Text(Full()), Text(first));
			Assert.Equal(3, ((Ping)dec.DecodeRequest(out id)).X);
			Assert.Equal(10, id);
			Assert.Null(dec.DecodeMessage());
		}

		/// <summary>
		/// Runs a in a culture where the decimal separator is a comma and the minus sign is U+2212.
		/// </summary>
		public static void InSwedish(Action a)
		{
			var was = System.Globalization.CultureInfo.CurrentCulture;
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
			try {
				a();
			} finally {
				System.Globalization.CultureInfo.CurrentCulture = was;
			}
		}

		public static Stream Stream(string s)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}

		/// <summary>
		/// What Base.Log wrote to System.Diagnostics.Trace while a ran.
		/// </summary>
		public static string Logged(Action a)
		{
			var sw = new StringWriter();
			var listener = new TextWriterTraceListener(sw);
			Trace.Listeners.Add(listener);
			try {
				a();
			} finally {
				Trace.Listeners.Remove(listener);
			}
			return sw.ToString();
		}
	}

	/// <summary>
	/// A compiled message, found by MessageTypeManager under its full name.
	/// </summary>
	public class Ping : IMessage
	{
		public int X;
		public IMessage Obj;

		public string MessageTypeName { get { return GetType().FullName; } }

		public void Serialize(IMessageWriter w)
		{
			w.WriteField("x", X);
			if (Obj != null)
				w.WriteObject("obj", Obj);
		}

		public void SetField(string name, object value)
		{
			if (name != "x")
				throw new UnknownFieldException(name);
			X = (int)value;
		}

		public IMessage MakeObjectField(string name)
		{
			throw new UnknownFieldException(name);
		}

		public void Validate(string prefix)
		{
			if (X < 0)
				throw new InvalidOperationException(prefix + ".x is negative");
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	public class SubPing : Ping { }

	public class Quiet : Ping, IMutedMessage { }

	public class Custom : Ping, ICustomLogMessage
	{
		public string ToStringForLog() { return "custom text"; }
	}

	public class Pretty : Ping, IPrettyPrintMessage
	{
		public string ToPrettyString() { return "pretty " + X; }
	}
}
