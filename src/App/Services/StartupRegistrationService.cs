/*
 * Turns starting at Windows sign-in on or off for the current user through a value under the HKCU
 * Run key. Enabling stores the command from BuildLaunchCommand, and registry, permission or I/O
 * errors come back as a failure result instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using FreeWiFiHotspot.Core.Models;
using Windows.ApplicationModel;

namespace FreeWiFiHotspot.App.Services;

public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "FreeWiFiHotspot8";

    public OperationResult SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (!enabled)
            {
                // Passing false means a missing value is no error, so disabling twice still
                // succeeds.
                key.DeleteValue(ValueName, false);
                return OperationResult.Success("Windows sign-in startup was disabled.");
            }
            var command = BuildLaunchCommand();
            key.SetValue(ValueName, command, RegistryValueKind.String);
            return OperationResult.Success("Windows sign-in startup was enabled for the current user.");
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
        {
            return OperationResult.Failure("StartupRegistrationFailed", exception.Message);
        }
    }

    internal static string BuildLaunchCommand()
    {
        var processPath = Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Windows did not report the current executable path.");
        // A process under WindowsApps runs from a package, so the command launches it by package
        // family name through the AppsFolder shell; if the package identity can't be read, the
        // quoted path command below is used.
        if (processPath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            try
            {
                return "explorer.exe shell:AppsFolder\\" + Package.Current.Id.FamilyName + "!App";
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // Fall back to the process path when the package identity is unavailable.
            }
        }
        return $"\"{processPath}\" --windows-startup";
    }
}
