using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Infrastructure.Windows.Hotspot;

/// <summary>
/// Blocks a hotspot device with a Windows Firewall rule on its address, set through netsh.
/// </summary>
public sealed class WindowsFirewallDeviceControlService : IDeviceControlService
{
    public async Task<OperationResult> SetInternetBlockedAsync(ConnectedDeviceInfo device, bool blocked, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(device.IpAddress))
        {
            return OperationResult.Failure("NoIpAddress", $"{device.DisplayName} has no IPv4 address to block.");
        }

        // The rule is named after the MAC, so a device has one rule whatever address it has.
        var rule = $"name=\"FreeWiFiHotspot block {device.MacAddress}\"";
        try
        {
            // The old rule goes first, so an address the device no longer has is not left blocked.
            var deleted = await RunNetshAsync($"advfirewall firewall delete rule {rule}", cancellationToken).ConfigureAwait(false);
            if (!blocked)
            {
                return deleted.ExitCode == 0
                    ? OperationResult.Success($"{device.DisplayName} can use the Internet again.")
                    : OperationResult.Failure("FirewallRuleFailed", deleted.Output);
            }

            var added = await RunNetshAsync($"advfirewall firewall add rule {rule} dir=in action=block remoteip={device.IpAddress}", cancellationToken).ConfigureAwait(false);
            return added.ExitCode == 0
                ? OperationResult.Success($"{device.DisplayName} is blocked from the Internet.")
                : OperationResult.Failure("FirewallRuleFailed", added.Output);
        }
        catch (Win32Exception exception)
        {
            return OperationResult.Failure("FirewallUnavailable", $"Windows Firewall could not be reached: {exception.Message}");
        }
    }

    private static Task<(int ExitCode, string Output)> RunNetshAsync(string arguments, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Trim());
        }, cancellationToken);
    }
}
