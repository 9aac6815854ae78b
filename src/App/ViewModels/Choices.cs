using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.App.ViewModels;

// The options of the window's drop-downs: Label is shown, the value is what is saved.
public sealed record BandChoice(string Label, HotspotBand Value);

public sealed record AuthenticationChoice(string Label, HotspotAuthentication Value);

public sealed record AutoStopChoice(string Label, int Minutes);
