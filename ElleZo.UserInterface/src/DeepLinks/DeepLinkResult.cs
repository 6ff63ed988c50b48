using System;

namespace ElleZo.UserInterface.DeepLinks
{
    public sealed class DeepLinkResult
    {
        //Uri: ellezo://configuration?
        //Profile Variables:
        //desc=Test
        //&
        //server=10.0.0.255
        //&
        //port=11115
        //&
        //user=Derp
        //&
        //alsoTrustCertificateSha256=04f871bd6daf07f15f8d2f15a2893775513b26edeafcd70bb191d21354d075bb

        /// <summary>
        /// Name of the profile, eg. "My ElleZo VPN"
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// The remote server
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// The remote server port
        /// </summary>
        public ushort? Port { get; set; }

        /// <summary>
        /// Username to log in with
        /// </summary>
        public string Username { get; set; }

        public string AlsoTrustAndAllowNameMismatchForCertificateWithSha256HashHexadecimal { get; set; }
    }
}
