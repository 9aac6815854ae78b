using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Infrastructure.Windows.Hotspot;
using FreeWiFiHotspot.Infrastructure.Windows.Ics;
using FreeWiFiHotspot.Infrastructure.Windows.Recovery;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;
using Xunit;

namespace FreeWiFiHotspot.Tests.Infrastructure;

public class DiagnosticsEngineTests
{
    [Fact]
    public async Task AReadySourceHasNoBlockingErrorAndOnlySourceOkNamesIt()
    {
        var machine = new Machine([new ConnectionProfile("SecretHome", Machine.WiFiAdapterId) { CostType = NetworkCostType.Fixed }]);

        var report = await machine.Diagnostics.RunAsync();

        Assert.False(report.HasBlockingErrors);
        Assert.Contains("SecretHome", report.Findings.Single(finding => finding.Code == "SOURCE-OK").Detail);
        Assert.Contains(report.Findings, finding => finding.Code == "SOURCE-METERED");
        AssertNamesNoProfileOutsideSourceOk(report, "SecretHome");
    }

    [Fact]
    public async Task ASourceWithoutInternetOrWithoutTetheringBlocks()
    {
        var offline = await new Machine([new ConnectionProfile("SecretCafe", Guid.NewGuid()) { ConnectivityLevel = NetworkConnectivityLevel.LocalAccess }]).Diagnostics.RunAsync();
        var forbidden = await new Machine([new ConnectionProfile("SecretWork", Guid.NewGuid()) { TetheringCapability = TetheringCapability.DisabledByOperator }]).Diagnostics.RunAsync();
        var empty = await new Machine([], withWiFi: false).Diagnostics.RunAsync();

        Assert.True(offline.HasBlockingErrors);
        Assert.Contains(offline.Findings, finding => finding.Code == "SOURCE-NO-INTERNET");
        AssertNamesNoProfileOutsideSourceOk(offline, "SecretCafe");
        Assert.Contains(forbidden.Findings, finding => finding.Code == "TETHERING-NOT-POSSIBLE" && finding.Detail!.Contains("DisabledByOperator"));
        AssertNamesNoProfileOutsideSourceOk(forbidden, "SecretWork");
        Assert.Equal(["WIFI-ADAPTER-MISSING", "SOURCE-MISSING"], empty.Findings.Where(finding => finding.Severity == DiagnosticSeverity.Error).Select(finding => finding.Code));
    }

    private static void AssertNamesNoProfileOutsideSourceOk(DiagnosticReport report, string profileName)
    {
        Assert.DoesNotContain(report.Findings, finding =>
            new[] { finding.Title, finding.SuggestedAction, finding.Code == "SOURCE-OK" ? null : finding.Detail }
                .Any(text => text?.Contains(profileName) == true));
    }
}

public class RepairAndRecoveryTests
{
    [Fact]
    public async Task RepairRestartsTheHotspotAndScoresBeforeAndAfter()
    {
        var home = new ConnectionProfile("Home", Guid.NewGuid());
        var machine = new Machine([home]);
        await machine.Hotspot.StartAsync(Machine.Configuration());
        var diagnostics = new ScriptedDiagnostics(
            new DiagnosticFinding("SOME-ERROR", "Broken", null, DiagnosticSeverity.Error, true, null));
        var repair = new WindowsHotspotRepairService(diagnostics, machine.Capabilities, machine.Hotspot);

        var result = await repair.RepairAsync(null, Machine.Configuration("Repaired"));

        Assert.Equal((75, 100), (result.Before.Score, result.After.Score));
        Assert.Equal(["Stop the hotspot", "Start the hotspot"], result.Actions.Select(action => action.Name));
        Assert.All(result.Actions, action => Assert.True(action.Succeeded, action.Message));
        Assert.Empty(result.FinalDiagnostics.Findings);
        Assert.Equal("Repaired", NetworkOperatorTetheringManager.CreateFromConnectionProfile(home).GetCurrentAccessPointConfiguration().Ssid);
    }

    [Fact]
    public async Task AutoRecoveryRestartsAHotspotThatWentOffUntilStopped()
    {
        var home = new ConnectionProfile("Home", Guid.NewGuid());
        var machine = new Machine([home]);
        var manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(home);
        var recovery = new WindowsAutoRecoveryService(machine.Hotspot, TimeSpan.FromMilliseconds(20));
        var restarted = new TaskCompletionSource<string>();
        recovery.RecoveryStatusChanged += (_, message) => restarted.TrySetResult(message);
        await machine.Hotspot.StartAsync(Machine.Configuration());

        recovery.BeginMonitoring(Machine.Configuration());
        await manager.StopTetheringAsync();
        var first = await Task.WhenAny(restarted.Task, Task.Delay(5000));

        Assert.Same(restarted.Task, first);
        Assert.Equal(TetheringOperationalState.On, manager.TetheringOperationalState);
        recovery.StopMonitoring();
        await manager.StopTetheringAsync();
        await Task.Delay(200);
        Assert.Equal(TetheringOperationalState.Off, manager.TetheringOperationalState);
        await recovery.DisposeAsync();
    }

    private sealed class ScriptedDiagnostics(params DiagnosticFinding[] firstFindings) : IDiagnosticsEngine
    {
        private int _runs;

        public Task<DiagnosticReport> RunAsync(Guid? sourceAdapterId = null, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<DiagnosticFinding> findings = _runs++ == 0 ? firstFindings : [];
            return Task.FromResult(new DiagnosticReport(DateTimeOffset.Now, "Windows", false, findings));
        }
    }
}

public class WindowsServicesWithoutWindowsTests
{
    [Fact]
    public async Task SharingAndFirewallFailCleanlyWithoutComOrNetsh()
    {
        var ics = new WindowsIcsEngine();
        var firewall = new WindowsFirewallDeviceControlService();
        var device = new ConnectedDeviceInfo("AA:BB:CC:DD:EE:FF", "laptop", "192.168.137.20", "laptop", null, DateTimeOffset.Now, DateTimeOffset.Now, false);

        var enabled = await ics.EnableAsync(Guid.NewGuid(), Guid.NewGuid());
        var state = await ics.GetStateAsync();
        var blocked = await firewall.SetInternetBlockedAsync(device, true);
        var withoutAddress = await firewall.SetInternetBlockedAsync(device with { IpAddress = null }, true);

        Assert.False(enabled.Succeeded);
        Assert.Equal((false, false), (state.IsEnabled, state.IsManagedByApplication));
        Assert.NotNull(state.FailureReason);
        Assert.Equal("FirewallUnavailable", blocked.FailureCode);
        Assert.Equal("NoIpAddress", withoutAddress.FailureCode);
    }
}
