/*
 * Holds the phone book path for RasPhonePbkReader; if no file exists there, no number is found.
 */
namespace ElleZo.Shared.Native.RasPhonePbk
{
    public sealed class RasPhonePbkReaderConfiguration
    {
        public string RasPhonePbkFilePath { get; set; }
    }
}
