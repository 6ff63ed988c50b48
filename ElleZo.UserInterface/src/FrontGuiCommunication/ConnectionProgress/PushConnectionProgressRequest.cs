/*
 * Call request whose only payload is a ConnectionStatus value; its matching response type carries
 * no data.
 */
using ElleZo.Shared.Framing.Calls;
using ElleZo.UserInterface.Models.ConnectionProgress;

namespace ElleZo.UserInterface.FrontGuiCommunication.ConnectionProgress
{
	public sealed class PushConnectionProgressRequest : CallBaseRequest
	{
		public ConnectionStatus ConnectionStatus
		{
			get;
			set;
		}
	}
}
