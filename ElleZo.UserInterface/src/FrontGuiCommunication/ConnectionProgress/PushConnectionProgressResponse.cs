/*
 * Empty call response that adds nothing to CallBaseResponse.
 */
using ElleZo.Shared.Framing.Calls;

namespace ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress
{
	public sealed class PushConnectionProgressResponse : CallBaseResponse
	{
	}
}
