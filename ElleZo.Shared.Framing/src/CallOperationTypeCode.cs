namespace ElleZo.Shared.Framing;

/// <summary>
/// The type code byte of a call operation (see CallOperationHelpers).
/// </summary>
public enum CallOperationTypeCode : byte
{
    RequestNew = 1,
    RequestCancel = 2,
    ResponseSuccess = 3,
    ResponseError = 4,
    ResponseCancelled = 5,
}
