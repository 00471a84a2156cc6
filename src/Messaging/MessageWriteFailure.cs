/*
 * Declares a delegate type that takes one Exception and returns nothing.
 */
using System;
using Base;

namespace Messaging
{
	public delegate void MessageWriteFailure(Exception e);
}
