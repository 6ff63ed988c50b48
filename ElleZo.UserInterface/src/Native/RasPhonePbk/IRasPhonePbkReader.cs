namespace ElleZo.Shared.Native.RasPhonePbk
{
    /// <summary>
    /// Reads the RAS phone book, where Windows keeps the server address ("phone number") of each VPN profile.
    /// </summary>
    public interface IRasPhonePbkReader
    {
        /// <summary>
        /// False when the phone book, the entry or its phone number is missing.
        /// </summary>
        bool TryReadPhoneNumber(string entryName, out string phoneNumber);
    }
}
