/*
 * Holds a message with no fixed schema. Each field name maps to a list of tagged values, which
 * SetField or MakeObjectField fills and Serialize later replays to an IMessageWriter. The
 * SchemaFieldType tag on each stored value picks which writer call Serialize makes, so the tag set
 * when adding must match the slot that holds the data. Adding to a name that already exists
 * appends a value rather than replacing it. Clone copies the field lists, so later additions to
 * either message do not show in the other.
 */
using System;
using System.Collections.Generic;

namespace Messaging
{
	public class DynamicMessage : IMessage, ICloneable {
		/// <summary>
		/// Tagged union: only the member matching Type is meaningful, and the others keep their
		/// defaults.
		/// </summary>
		struct _Variant {
			public SchemaFieldType Type;

			public bool BooleanValue;
			public int IntegerValue;
			public double RealValue;
			public string StringValue;
			public long Integer64Value;
			public byte[] BytesValue;
			public IMessage	ObjectValue;
			public Guid GuidValue;
			public Sooid SooidValue;
		}

		string _mtn;
		/// <summary>
		/// A name's list is created on the first add for that name and is never removed.
		/// </summary>
		Dictionary<string, IList<_Variant>> _data = new Dictionary<string, IList<_Variant>>();

		public string MessageTypeName {
			get { return _mtn; }
			set	{ _mtn = value; }
		}

		/// <summary>
		/// Always reports valid, and Validate below performs no checks.
		/// </summary>
		public bool IsValid {
			get	{
				return true;
			}
		}

		public void Validate(string prefix)
		{
		}

		/// <summary>
		/// A field's values are written in the order they were added; more than one go between
		/// BeginArray and EndArray.
		/// </summary>
		public void Serialize(IMessageWriter writer)
		{
			foreach (var kv in _data)
			{
				var str = kv.Key;

				var ar = kv.Value;

				// A single value is written as a plain field, and an empty list writes nothing at
				// all.
				if (ar.Count > 1)
					writer.BeginArray(str);
				foreach (var v in ar)
				{
					switch (v.Type)
					{
						case SchemaFieldType.Boolean:
							writer.WriteField(str, v.BooleanValue);
							break;
						case SchemaFieldType.ByteStream:
							writer.WriteField(str, v.BytesValue);
							break;
						case SchemaFieldType.Guid:
							writer.WriteField(str, v.GuidValue);
							break;
						case SchemaFieldType.Sooid:
							writer.WriteField(str, v.SooidValue);
							break;
						case SchemaFieldType.Integer:
							writer.WriteField(str, v.IntegerValue);
							break;
						case SchemaFieldType.Integer64:
							writer.WriteField(str, v.Integer64Value);
							break;
						case SchemaFieldType.Message:
							writer.WriteMessage(str, v.ObjectValue);
							break;
						// Object entries come only from MakeObjectField. Values passed to SetField
						// as IMessage are tagged Message and go through WriteMessage instead.
						case SchemaFieldType.Object:
							writer.WriteObject(str, v.ObjectValue);
							break;
						case SchemaFieldType.Real:
							writer.WriteField(str, v.RealValue);
							break;
						case SchemaFieldType.String:
							writer.WriteField(str, v.StringValue);
							break;
					}
				}
				if (ar.Count > 1)
					writer.EndArray(str);
			}
		}

		/// <summary>
		/// Picks the tag from the exact runtime type, so a boxed short or float matches no branch.
		/// Such values, and null, add nothing, though the name's list has already been created.
		/// </summary>
		public void SetField(string name, object value)
		{
			IList<_Variant> alist;
			if (!_data.TryGetValue(name, out alist))
				_data[name] = alist = new List<_Variant>();

			if (value is bool)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Boolean, BooleanValue = (bool)value });
				return;
			}
			if (value is int)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Integer, IntegerValue = (int)value });
				return;
			}
			if (value is long)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Integer64, Integer64Value = (long)value });
				return;
			}
			if (value is double)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Real, RealValue = (double)value });
				return;
			}
			if (value is string) {
				alist.Add(new _Variant { Type = SchemaFieldType.String, StringValue = value as string });
				return;
			}
			if (value is byte[]) {
				alist.Add(new _Variant { Type = SchemaFieldType.ByteStream, BytesValue = value as byte[] });
				return;
			}
			if (value is Guid)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Guid, GuidValue = (Guid)value });
				return;
			}
			if (value is Sooid)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Sooid, SooidValue = (Sooid)value });
				return;
			}
			if (value is IMessage)
			{
				alist.Add(new _Variant { Type = SchemaFieldType.Message, ObjectValue = value as IMessage });
				return;
			}
			
		}

		public IMessage MakeObjectField(string name) {
			IList<_Variant> alist;
			if (!_data.TryGetValue(name, out alist))
				_data[name] = alist = new List<_Variant>();

			var m = new DynamicMessage();
			alist.Add(new _Variant {Type = SchemaFieldType.Object, ObjectValue = m});

			return m;
		}

		public object Clone()
		{
			// Variants are copied by value, but byte arrays and nested messages are shared
			// references, so changing a nested message affects both copies.
			var d = new DynamicMessage { MessageTypeName = MessageTypeName };

			foreach (var x in _data)
			{
				var l = new List<_Variant>();
				foreach (var y in x.Value)
				{
					l.Add(y);
				}

				d._data[x.Key] = l;
			}
			return d;
		}
	}
}
