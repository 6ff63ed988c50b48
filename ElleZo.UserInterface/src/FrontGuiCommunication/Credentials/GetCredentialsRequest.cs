/*
 * Call request whose only payload is a CredentialsQuery value.
 */
using ElleZo.Shared.Framing.Calls;
using ElleZo.UserInterface.Models.Credentials;

namespace ElleZo.UserInterface.FrontGuiCommunication.Credentials
{
	public sealed class GetCredentialsRequest : CallBaseRequest
	{
		public CredentialsQuery Query
		{
			get;
			set;
		}
	}
}
