namespace ElleZo.Common.Enums;

/// <summary>
/// Packet type byte of the CSTP header (offset 6) and of a DTLS record's first byte. The short names
/// are the app-side names of the same wire values.
/// </summary>
public enum PayloadType : byte
{
    AC_PKT_DATA = 0,
    AC_PKT_DPD_OUT = 3,
    AC_PKT_DPD_RESP = 4,
    AC_PKT_DISCONNECT = 5,
    AC_PKT_KEEPALIVE = 7,
    AC_PKT_COMPRESSED = 8,
    AC_PKT_TERM = 9,

    Data = AC_PKT_DATA,
    Application = AC_PKT_DATA,
    Disconnect = AC_PKT_DISCONNECT,
    // The dead-peer probe: the peer answers it with AC_PKT_DPD_RESP.
    ControlKeepAlive = AC_PKT_DPD_OUT,
}
