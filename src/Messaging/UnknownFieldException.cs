/*
 * Exception type that carries only a message string.
 */
using System;

namespace Messaging
{
	public class UnknownFieldException : Exception {
		public UnknownFieldException(string s) : base (s)
		{
		}
	}
}
