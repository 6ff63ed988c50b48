namespace ElleZo.Shared.Framing;

/// <summary>
/// The code byte of a frame header (see FramingHelpers).
/// </summary>
public enum FramingOperationCode : byte
{
    FunctionCall = 1,
    HandleUserData = 2,
    TunnelUserDataResponse = 3,
    EncapsulatePacket = 4,
    EncapsulatePacketImmediate = 5,
}
