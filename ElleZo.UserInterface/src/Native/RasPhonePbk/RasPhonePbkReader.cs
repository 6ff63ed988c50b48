/*
 * Scans the phone book line by line for the section whose name matches the entry, ignoring case,
 * and returns the first PhoneNumber= value in that section. Each line is trimmed first, so
 * indented headers and keys still match.
 */
using System;
using System.IO;

namespace ElleZo.Shared.Native.RasPhonePbk
{
    /// <summary>
    /// The phone book is an INI file: one [entry name] section per profile, holding PhoneNumber=.
    /// </summary>
    public sealed class RasPhonePbkReader : IRasPhonePbkReader
    {
        private const string PhoneNumberKey = "PhoneNumber=";

        private readonly RasPhonePbkReaderConfiguration configuration;

        public RasPhonePbkReader(RasPhonePbkReaderConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public bool TryReadPhoneNumber(string entryName, out string phoneNumber)
        {
            phoneNumber = null;
            if (!File.Exists(configuration.RasPhonePbkFilePath))
                return false;

            var inEntry = false;
            foreach (var rawLine in File.ReadLines(configuration.RasPhonePbkFilePath))
            {
                var line = rawLine.Trim();
                // Each header sets the flag either way, so a PhoneNumber line under any later
                // section no longer counts.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inEntry = string.Equals(line.Substring(1, line.Length - 2), entryName, StringComparison.OrdinalIgnoreCase);
                }
                else if (inEntry && line.StartsWith(PhoneNumberKey, StringComparison.OrdinalIgnoreCase))
                {
                    phoneNumber = line.Substring(PhoneNumberKey.Length).Trim();
                    // The first key in the section decides the result: an empty value returns
                    // false without searching further, and phoneNumber then holds the empty
                    // string.
                    return phoneNumber.Length > 0;
                }
            }

            return false;
        }
    }
}
