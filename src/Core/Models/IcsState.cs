namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// IsManagedByApplication is true only for the sharing pair this app turned on itself; an
/// adapter name is empty while that side is not shared.
/// </summary>
public sealed record IcsState(
    bool IsEnabled,
    bool IsManagedByApplication,
    string PublicAdapterName,
    string PrivateAdapterName,
    string? FailureReason);
