using System;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Models;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;
using Xunit;

namespace FreeWiFiHotspot.Tests.Infrastructure;

public class HotspotEngineTests
{
    [Fact]
    public async Task StartsWithTheConfigurationAndStopsTheSourceItStartedFrom()
    {
        var home = new ConnectionProfile("Home", Guid.NewGuid());
        var phone = new ConnectionProfile("Phone", Guid.NewGuid());
        var machine = new Machine([home, phone]);

        Assert.Equal(HotspotState.Off, (await machine.Hotspot.GetStatusAsync()).State);
        var started = await machine.Hotspot.StartAsync(Machine.Configuration() with { SourceAdapterId = phone.NetworkAdapter.NetworkAdapterId });
        var status = await machine.Hotspot.GetStatusAsync();
        var accessPoint = NetworkOperatorTetheringManager.CreateFromConnectionProfile(phone).GetCurrentAccessPointConfiguration();

        Assert.True(started.Succeeded, started.Message);
        Assert.Equal((HotspotState.On, 8, "Phone"), (status.State, status.MaximumClientCount, status.SourceProfileName));
        Assert.Equal(("Cafe", "password1", TetheringWiFiBand.FiveGigahertz, TetheringWiFiAuthenticationKind.Wpa3TransitionMode),
            (accessPoint.Ssid, accessPoint.Passphrase, accessPoint.Band, accessPoint.AuthenticationKind));
        Assert.True((await machine.Hotspot.StopAsync()).Succeeded);
        Assert.Equal(TetheringOperationalState.Off, NetworkOperatorTetheringManager.CreateFromConnectionProfile(phone).TetheringOperationalState);
        Assert.Equal("Home", (await machine.Hotspot.GetStatusAsync()).SourceProfileName);
    }

    [Theory]
    [InlineData("", "password1", "InvalidSsid")]
    [InlineData("ÉÉÉÉÉÉÉÉÉÉÉÉÉÉÉÉÉ", "password1", "InvalidSsid")]
    [InlineData("Cafe", "pass123", "InvalidPassword")]
    [InlineData("Cafe", "0123456789012345678901234567890123456789012345678901234567890123", "InvalidPassword")]
    public async Task RejectsAnSsidOutsideOneToThirtyTwoBytesOrAPasswordOutsideEightToSixtyThree(string ssid, string password, string code)
    {
        var home = new ConnectionProfile("Home", Guid.NewGuid());
        var machine = new Machine([home]);

        var result = await machine.Hotspot.StartAsync(Machine.Configuration(ssid, password));

        Assert.Equal(code, result.FailureCode);
        Assert.Equal(TetheringOperationalState.Off, NetworkOperatorTetheringManager.CreateFromConnectionProfile(home).TetheringOperationalState);
    }

    [Fact]
    public async Task IsUnavailableWithoutASourceOrWhenWindowsForbidsSharing()
    {
        var none = new Machine([]);
        var noSourceStatus = await none.Hotspot.GetStatusAsync();
        var noSourceStart = await none.Hotspot.StartAsync(Machine.Configuration());
        var forbidden = new Machine([new ConnectionProfile("Work", Guid.NewGuid()) { TetheringCapability = TetheringCapability.DisabledByGroupPolicy }]);
        var forbiddenStatus = await forbidden.Hotspot.GetStatusAsync();

        Assert.Equal((HotspotState.Unavailable, "NoSource"), (noSourceStatus.State, noSourceStatus.StatusCode));
        Assert.Equal("NoSource", noSourceStart.FailureCode);
        Assert.Equal((HotspotState.Unavailable, "TetheringNotPossible"), (forbiddenStatus.State, forbiddenStatus.StatusCode));
        Assert.False((await forbidden.Hotspot.StopAsync()).Succeeded);
    }

    [Fact]
    public async Task ListsTheTetheringClientsOnlyWhileTheHotspotIsOn()
    {
        var home = new ConnectionProfile("Home", Guid.NewGuid())
        {
            TetheringClients = [new NetworkOperatorTetheringClient("aa-bb-cc-dd-ee-ff", new HostName("fe80::1"), new HostName("laptop"), new HostName("192.168.137.20"))]
        };
        var machine = new Machine([home]);

        Assert.Empty(await machine.Devices.GetConnectedDevicesAsync());
        await machine.Hotspot.StartAsync(Machine.Configuration());
        var device = Assert.Single(await machine.Devices.GetConnectedDevicesAsync());

        Assert.Equal(("aa-bb-cc-dd-ee-ff", "laptop", "192.168.137.20", "laptop"), (device.MacAddress, device.DisplayName, device.IpAddress, device.HostName));
        Assert.Equal(1, (await machine.Hotspot.GetStatusAsync()).ClientCount);
    }
}
