/*
 * Request and response pair: the request carries an ActivateWindow flag and the response a
 * nullable native window handle.
 */
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.FrontGuiCommunication.WindowManagement
{
	public sealed class GetWindowHandleRequest : CallBaseRequest
	{
		public bool ActivateWindow
		{
			get;
			set;
		}
	}

	public sealed class GetWindowHandleResponse: CallBaseResponse
	{
		public nint? WindowHandle
		{
			get;
			set;
		}
	}
}
