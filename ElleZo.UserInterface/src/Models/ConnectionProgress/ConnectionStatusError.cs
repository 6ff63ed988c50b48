using System;

namespace ElleZo.UserInterface.Models.ConnectionProgress
{
	/// <summary>
	/// Errors gathered during a connection attempt.
	/// </summary>
	[Flags]
	public enum ConnectionStatusError
	{
		Unknown = 1,
		AuthenticationFailed = 2,
		InvalidCredentialsWasSaved = 4,
	}
}
