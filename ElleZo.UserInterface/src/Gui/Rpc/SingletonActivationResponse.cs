/*
 * Call response payload holding an optional window handle to activate.
 */
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.Gui.Rpc
{
	public sealed class SingletonActivationResponse : CallBaseResponse
	{
		public nint? WindowHandleToActivate { get; set; }
	}
}
