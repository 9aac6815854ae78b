namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// The outcome of an action; Message is plain text that the window shows as it is.
/// </summary>
public sealed record OperationResult(bool Succeeded, string? FailureCode, string Message)
{
    public static OperationResult Success(string message) => new(true, null, message);

    public static OperationResult Failure(string code, string message) => new(false, code, message);
}
