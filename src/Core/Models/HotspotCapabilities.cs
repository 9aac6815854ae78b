namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// Whether Windows lets the source be shared, and if not, why.
/// </summary>
public enum HotspotSupportLevel
{
    Supported,
    NoWiFiAdapter,
    NoInternetSource,
    DisabledByGroupPolicy,
    DisabledByHardware,
    DisabledByOperator,
    Unavailable
}

/// <summary>
/// Written whole into the diagnostics export, so it holds no profile or network name.
/// </summary>
public sealed record HotspotCapabilities(
    string WindowsVersion,
    bool HasPackageIdentity,
    bool IsAdministrator,
    HotspotSupportLevel Overall,
    bool Supports2_4GHz,
    bool Supports5GHz,
    bool SupportsWpa3,
    bool SupportsWpa3Transition,
    int MaximumClients);
