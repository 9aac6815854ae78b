// Stand-in for the Windows Runtime API (Windows.Networking.Connectivity), which no package serves
// here. Only the members this project calls, under their real names; a machine has no connection
// profiles until a caller sets them with SetConnectionProfiles, the stand-in's one extra member.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Networking.NetworkOperators;

namespace Windows.Networking.Connectivity;

public enum NetworkConnectivityLevel
{
    None,
    LocalAccess,
    ConstrainedInternetAccess,
    InternetAccess
}

public enum NetworkCostType
{
    Unknown,
    Unrestricted,
    Fixed,
    Variable
}

public enum DomainConnectivityLevel
{
    None,
    Unauthenticated,
    Authenticated
}

public static class NetworkInformation
{
    private static IReadOnlyList<ConnectionProfile> _profiles = [];

    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() => _profiles;

    /// <summary>
    /// The first profile with Internet access stands for the one that carries the default route.
    /// </summary>
    public static ConnectionProfile? GetInternetConnectionProfile()
    {
        return _profiles.FirstOrDefault(profile => profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess);
    }

    /// <summary>
    /// Not in the real API: replaces the profiles this machine has, for tests.
    /// </summary>
    public static void SetConnectionProfiles(params ConnectionProfile[] profiles) => _profiles = profiles;
}

public sealed class NetworkAdapter
{
    internal NetworkAdapter(Guid networkAdapterId) => NetworkAdapterId = networkAdapterId;

    public Guid NetworkAdapterId { get; }
}

public sealed class ConnectionCost
{
    internal ConnectionCost(NetworkCostType networkCostType) => NetworkCostType = networkCostType;

    public NetworkCostType NetworkCostType { get; }
}

/// <summary>
/// The constructor and the init properties carry what Windows would measure for the connection;
/// each profile holds the one tethering manager that shares it.
/// </summary>
public sealed class ConnectionProfile
{
    private NetworkOperatorTetheringManager? _tetheringManager;

    public ConnectionProfile(string profileName, Guid networkAdapterId)
    {
        ProfileName = profileName;
        NetworkAdapter = new NetworkAdapter(networkAdapterId);
    }

    public string ProfileName { get; }

    public NetworkAdapter NetworkAdapter { get; }

    public NetworkConnectivityLevel ConnectivityLevel { get; init; } = NetworkConnectivityLevel.InternetAccess;

    public NetworkCostType CostType { get; init; } = NetworkCostType.Unrestricted;

    public DomainConnectivityLevel DomainConnectivityLevel { get; init; }

    public TetheringCapability TetheringCapability { get; init; }

    /// <summary>
    /// The devices that join once the hotspot sharing this profile is on.
    /// </summary>
    public IReadOnlyList<NetworkOperatorTetheringClient> TetheringClients { get; init; } = [];

    internal NetworkOperatorTetheringManager TetheringManager => _tetheringManager ??= new NetworkOperatorTetheringManager(this);

    public NetworkConnectivityLevel GetNetworkConnectivityLevel() => ConnectivityLevel;

    public ConnectionCost GetConnectionCost() => new(CostType);

    public DomainConnectivityLevel GetDomainConnectivityLevel() => DomainConnectivityLevel;
}
