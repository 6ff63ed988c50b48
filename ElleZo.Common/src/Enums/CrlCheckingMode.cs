namespace ElleZo.Common.Enums;

/// <summary>
/// How the server certificate's revocation is checked: not at all, against cached lists, or with
/// the lists fetched at once.
/// </summary>
public enum CrlCheckingMode
{
    Disable = 0,
    CacheOnly = 1,
    ForceDownload = 2,
}
