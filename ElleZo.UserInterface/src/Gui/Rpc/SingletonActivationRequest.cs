/*
 * Call request payload with an argument string and an array of command-line arguments.
 */
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.Gui.Rpc
{
	public sealed class SingletonActivationRequest : CallBaseRequest
	{
		public string Arguments { get; set; }
		public string[] CommandLineArguments { get; set; }
	}
}
