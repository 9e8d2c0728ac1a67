/*
 * Exception that carries only a message and adds no members.
 */
using System;

namespace Database.NET.Relational
{
	public class SchemaException : Exception
	{
		public SchemaException(string message) : base(message)
		{
		}
	}
}
