// Stand-in for the Windows Runtime API (Windows.Networking.NetworkOperators), which no package
// serves here. The tethering manager keeps its access point settings, state and clients in memory
// and answers start and stop on them; async members return Task, which await takes like the real
// async operations.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace Windows.Networking.NetworkOperators;

public enum TetheringCapability
{
    Enabled,
    DisabledByGroupPolicy,
    DisabledByHardwareLimitation,
    DisabledByOperator
}

public enum TetheringOperationalState
{
    Unknown,
    On,
    Off,
    InTransition
}

public enum TetheringOperationStatus
{
    Success
}

public enum TetheringWiFiBand
{
    Auto,
    TwoPointFourGigahertz,
    FiveGigahertz
}

public enum TetheringWiFiAuthenticationKind
{
    Wpa2,
    Wpa3TransitionMode,
    Wpa3
}

public sealed class NetworkOperatorTetheringAccessPointConfiguration
{
    public string Ssid { get; set; } = Environment.MachineName;

    public string Passphrase { get; set; } = string.Empty;

    public TetheringWiFiBand Band { get; set; }

    public TetheringWiFiAuthenticationKind AuthenticationKind { get; set; }

    // The stand-in's radio serves every band and authentication kind named above.
    public bool IsBandSupported(TetheringWiFiBand band) => Enum.IsDefined(typeof(TetheringWiFiBand), band);

    public bool IsAuthenticationKindSupported(TetheringWiFiAuthenticationKind kind) => Enum.IsDefined(typeof(TetheringWiFiAuthenticationKind), kind);

    internal NetworkOperatorTetheringAccessPointConfiguration Clone() => (NetworkOperatorTetheringAccessPointConfiguration)MemberwiseClone();
}

public sealed class NetworkOperatorTetheringOperationResult
{
    internal NetworkOperatorTetheringOperationResult(TetheringOperationStatus status) => Status = status;

    public TetheringOperationStatus Status { get; }

    public string AdditionalErrorMessage { get; } = string.Empty;
}

public sealed class NetworkOperatorTetheringClient
{
    public NetworkOperatorTetheringClient(string macAddress, params HostName[] hostNames)
    {
        MacAddress = macAddress;
        HostNames = hostNames;
    }

    public string MacAddress { get; }

    public IReadOnlyList<HostName> HostNames { get; }
}

public sealed class NetworkOperatorTetheringManager
{
    private readonly ConnectionProfile _profile;
    private NetworkOperatorTetheringAccessPointConfiguration _accessPoint = new();

    internal NetworkOperatorTetheringManager(ConnectionProfile profile) => _profile = profile;

    public TetheringOperationalState TetheringOperationalState { get; private set; } = TetheringOperationalState.Off;

    public uint ClientCount => (uint)GetTetheringClients().Count;

    // Windows lets eight devices join its Mobile Hotspot.
    public uint MaxClientCount => 8;

    public static TetheringCapability GetTetheringCapabilityFromConnectionProfile(ConnectionProfile profile) => profile.TetheringCapability;

    public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile) => profile.TetheringManager;

    /// <summary>
    /// A copy, as in the real API: changes reach the hotspot only through ConfigureAccessPointAsync.
    /// </summary>
    public NetworkOperatorTetheringAccessPointConfiguration GetCurrentAccessPointConfiguration() => _accessPoint.Clone();

    public Task ConfigureAccessPointAsync(NetworkOperatorTetheringAccessPointConfiguration configuration)
    {
        _accessPoint = configuration.Clone();
        return Task.CompletedTask;
    }

    public Task<NetworkOperatorTetheringOperationResult> StartTetheringAsync() => SetState(TetheringOperationalState.On);

    public Task<NetworkOperatorTetheringOperationResult> StopTetheringAsync() => SetState(TetheringOperationalState.Off);

    public IReadOnlyList<NetworkOperatorTetheringClient> GetTetheringClients()
    {
        return TetheringOperationalState == TetheringOperationalState.On ? _profile.TetheringClients : [];
    }

    private Task<NetworkOperatorTetheringOperationResult> SetState(TetheringOperationalState state)
    {
        TetheringOperationalState = state;
        return Task.FromResult(new NetworkOperatorTetheringOperationResult(TetheringOperationStatus.Success));
    }
}
