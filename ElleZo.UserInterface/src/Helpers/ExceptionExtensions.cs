/*
 * Reduces an exception message to its first line, or to "Unknown error" for a null exception or a
 * blank message.
 */
using System;

namespace ElleZo.UserInterface.Helpers
{
	public static class ExceptionExtensions
	{
		public static string GetShortMessage(this Exception exception)
		{
			if (exception == null)
				return "Unknown error";

			var message = exception.Message;
			if (string.IsNullOrWhiteSpace(message))
				return "Unknown error";

			var endIndex = message.IndexOfAny(new[] { '\r', '\n' });
			var shortMessage = message;
			// A message beginning with a line break stays whole, as index 0 fails this test.
			if (endIndex > 0)
				shortMessage = message.Substring(0, endIndex);

			return shortMessage;
		}
	}
}
