/*
 * Custom exception carrying a message and, optionally, the exception that caused it.
 */
using System;
namespace talraRel.Android
{
	public class ImageHelperException : Exception
	{
		public ImageHelperException(string message) : base(message) { }
		public ImageHelperException(string message, Exception inner) : base(message, inner) { }
	}
}
