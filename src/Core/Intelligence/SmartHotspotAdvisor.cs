using System;
using System.Collections.Generic;
using System.Linq;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Intelligence;

public sealed record SmartHotspotRecommendation(
    Guid? SourceAdapterId,
    HotspotBand Band,
    HotspotAuthentication Authentication,
    bool UsesVpn);

public static class SmartHotspotAdvisor
{
    public static SmartHotspotRecommendation Recommend(
        IReadOnlyList<InternetSourceInfo> sources,
        HotspotCapabilities capabilities)
    {
        var online = sources.Where(source => source.Connectivity == ConnectivityLevel.InternetAccess).ToArray();
        var source = online.FirstOrDefault(candidate => candidate.IsDefault)
            ?? online.FirstOrDefault(candidate => !candidate.IsMetered)
            ?? online.FirstOrDefault()
            ?? sources.FirstOrDefault();

        // Sharing a Wi-Fi source keeps one radio on the source's channel, so only Auto lets
        // Windows pick a band the adapter can serve at the same time.
        var band = source?.Kind == AdapterKind.WiFi ? HotspotBand.Auto
            : capabilities.Supports5GHz ? HotspotBand.FiveGHz
            : capabilities.Supports2_4GHz ? HotspotBand.TwoPointFourGHz
            : HotspotBand.Auto;
        // Transition mode lets WPA3 devices use WPA3 while older ones still join with WPA2.
        var authentication = capabilities.SupportsWpa3Transition
            ? HotspotAuthentication.Wpa3Transition
            : HotspotAuthentication.Wpa2;
        return new SmartHotspotRecommendation(source?.AdapterId, band, authentication, source?.IsVpn == true);
    }
}
