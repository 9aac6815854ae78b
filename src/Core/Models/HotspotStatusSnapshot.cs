using System;

namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// Unknown, On, Off and InTransition are what the tethering API reports; Unavailable means there
/// is no source to share or Windows does not allow sharing it.
/// </summary>
public enum HotspotState
{
    Unknown,
    On,
    Off,
    InTransition,
    Unavailable
}

public sealed record HotspotStatusSnapshot(
    HotspotState State,
    int ClientCount,
    int MaximumClientCount,
    string? SourceProfileName,
    string StatusCode,
    string? Message,
    DateTimeOffset ObservedAt);
