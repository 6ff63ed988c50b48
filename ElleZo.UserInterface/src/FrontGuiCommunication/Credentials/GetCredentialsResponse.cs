/*
 * Call response whose only payload is a CredentialsSet value.
 */
using ElleZo.Shared.Framing.Calls;
using ElleZo.UserInterface.Models.Credentials;

namespace ElleZo.UserInterface.FrontGuiCommunication.Credentials
{
	public sealed class GetCredentialsResponse : CallBaseResponse
	{
		public CredentialsSet Credentials
		{
			get;
			set;
		}
	}
}
