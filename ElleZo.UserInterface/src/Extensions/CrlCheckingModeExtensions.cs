/*
 * Maps the application's CRL checking setting to the .NET revocation mode used for certificate
 * chain checks.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using ElleZo.Common.Enums;

namespace ElleZo.UserInterface.Extensions;

[Localizable(false)]
public static class CrlCheckingModeExtensions
{
    public static X509RevocationMode ToX509RevocationMode(this CrlCheckingMode crlCheckingMode) => crlCheckingMode switch {
        CrlCheckingMode.Disable => X509RevocationMode.NoCheck,
        CrlCheckingMode.CacheOnly => X509RevocationMode.Offline,
        CrlCheckingMode.ForceDownload => X509RevocationMode.Online,
        _ => throw new ArgumentException("Not a valid value", nameof(crlCheckingMode)),
    };
}
