/*
 * One device seen on the hotspot: its MAC address, optional network details, first and last seen
 * times and block state.
 */
using System;

namespace FreeWiFiHotspot.Core.Models;

public sealed record ConnectedDeviceInfo(
    string MacAddress,
    string DisplayName,
    string? IpAddress,
    string? HostName,
    string? Manufacturer,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    bool IsBlocked);
