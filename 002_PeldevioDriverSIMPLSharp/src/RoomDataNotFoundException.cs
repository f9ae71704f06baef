/*
 * Exception type with a parameterless and a message constructor, both passed straight to
 * Exception.
 */
using System;

namespace PeldevioDriverSIMPLSharp
{
	public class RoomDataNotFoundException : Exception
	{
		public RoomDataNotFoundException()
			: base()
		{
		}

		public RoomDataNotFoundException(string message)
			: base(message)
		{
		}
	}
}
