/*
 * Parses an enum name case-sensitively. On failure it stores the raw value in a DynamicMessage,
 * created if needed, and returns the Messaging_Unknown member.
 */
using System;

namespace Messaging
{
	public static class EnumHelper
	{
		public static object SetFieldParse(string fieldname, Type t, object val, ref DynamicMessage dynamicmessage)
		{
			try
			{
				return Enum.Parse(t, (string)val, false);
			}
			catch
			{
				if (dynamicmessage == null)
					dynamicmessage = new DynamicMessage();
				dynamicmessage.SetField(fieldname, val);
				return Enum.Parse(t, "Messaging_Unknown", false);
			}
		}
	}
}
