using System;

namespace FreeWiFiHotspot.Core.Devices;

/// <summary>
/// What the app remembers of a device between sessions; Alias, when set, is shown instead of the
/// host name.
/// </summary>
public sealed record DeviceHistoryEntry(
    string MacAddress,
    string? Alias,
    string? LastKnownIpAddress,
    string? HostName,
    string? Manufacturer,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    bool IsBlocked = false,
    int SessionCount = 1);
