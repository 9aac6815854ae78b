using System;
using System.Net.NetworkInformation;

namespace FreeWiFiHotspot.Core.Models;

public enum AdapterKind
{
    Other,
    Ethernet,
    WiFi,
    Cellular,
    Vpn
}

/// <summary>
/// DriverHint names what a virtual, VPN or Wi-Fi Direct adapter is; it is null for a physical one.
/// </summary>
public sealed record NetworkAdapterInfo(
    Guid Id,
    string Name,
    string Description,
    AdapterKind Kind,
    OperationalStatus Status,
    long LinkSpeedBitsPerSecond,
    bool IsHardwareInterface,
    string? DriverHint);
