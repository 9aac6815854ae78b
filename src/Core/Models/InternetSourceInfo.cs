using System;

namespace FreeWiFiHotspot.Core.Models;

/// <summary>
/// Mirrors the levels Windows reports for a connection profile.
/// </summary>
public enum ConnectivityLevel
{
    None,
    LocalAccess,
    ConstrainedInternetAccess,
    InternetAccess
}

public enum DomainConnectivity
{
    None,
    Unauthenticated,
    Authenticated
}

/// <summary>
/// One connection profile that could be shared. FailureReason says why it cannot, without naming
/// the profile, so it can go into a redacted export.
/// </summary>
public sealed record InternetSourceInfo(
    Guid? AdapterId,
    string ProfileName,
    AdapterKind Kind,
    ConnectivityLevel Connectivity,
    bool IsDefault,
    bool IsMetered,
    bool IsVpn,
    string? VpnTechnology,
    DomainConnectivity DomainConnectivity,
    string? FailureReason);
