namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// IsManagedByApplication is true only for the sharing pair this app turned on itself.
/// </summary>
public sealed record IcsState(
    bool IsEnabled,
    bool IsManagedByApplication,
    string? PublicAdapterName,
    string? PrivateAdapterName,
    string? FailureReason);
