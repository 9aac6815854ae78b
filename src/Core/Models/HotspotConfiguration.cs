using System;

namespace FreeWiFiHotspot.Core.Models;

public enum HotspotBand
{
    Auto,
    TwoPointFourGHz,
    FiveGHz
}

public enum HotspotAuthentication
{
    Wpa2,
    Wpa3Transition,
    Wpa3
}

/// <summary>
/// Everything the app saves and starts the hotspot with. A null SourceAdapterId shares whatever
/// Windows reports as the Internet connection.
/// </summary>
public sealed record HotspotConfiguration(
    string Ssid,
    string Password,
    HotspotBand Band,
    HotspotAuthentication Authentication,
    Guid? SourceAdapterId = null,
    bool AutoRecoveryEnabled = true,
    bool StartWithWindows = false,
    bool StartHotspotOnLaunch = false,
    int AutoStopMinutes = 0);
