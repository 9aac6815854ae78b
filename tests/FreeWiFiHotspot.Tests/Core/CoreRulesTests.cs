using System;
using System.Linq;
using FreeWiFiHotspot.Core.Devices;
using FreeWiFiHotspot.Core.Intelligence;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Core.Qr;
using Xunit;

namespace FreeWiFiHotspot.Tests.Core;

public class MacAddressUtilityTests
{
    [Theory]
    [InlineData("aa:bb:cc:dd:ee:0f")]
    [InlineData("AA-BB-CC-DD-EE-0F")]
    [InlineData("aabb.ccdd.ee0f")]
    [InlineData(" aabbccddee0f ")]
    public void EveryUsualSpellingGivesOneForm(string spelling)
    {
        Assert.Equal("AA:BB:CC:DD:EE:0F", MacAddressUtility.Normalize(spelling));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("aa:bb:cc:dd:ee")]
    [InlineData("aa:bb:cc:dd:ee:ff:00")]
    [InlineData("gg:bb:cc:dd:ee:ff")]
    public void AnythingButTwelveHexDigitsGivesEmpty(string? spelling)
    {
        Assert.Equal(string.Empty, MacAddressUtility.Normalize(spelling));
    }
}

public class WiFiQrPayloadBuilderTests
{
    [Fact]
    public void EscapesSpecialCharactersAndUsesWpaForWpa2()
    {
        var payload = WiFiQrPayloadBuilder.Build(new HotspotConfiguration("My;Net,\"x\"", @"pa:ss\word", HotspotBand.Auto, HotspotAuthentication.Wpa2));

        Assert.Equal(@"WIFI:T:WPA;S:My\;Net\,\""x\"";P:pa\:ss\\word;;", payload);
    }

    [Theory]
    [InlineData(HotspotAuthentication.Wpa3, "SAE")]
    [InlineData(HotspotAuthentication.Wpa3Transition, "WPA")]
    public void PicksTheJoinTypeFromTheAuthentication(HotspotAuthentication authentication, string type)
    {
        var payload = WiFiQrPayloadBuilder.Build(new HotspotConfiguration("Net", "password1", HotspotBand.Auto, authentication));

        Assert.StartsWith($"WIFI:T:{type};", payload);
    }

    [Theory]
    [InlineData("", "password1")]
    [InlineData("Net", "short")]
    [InlineData("Net", "0123456789012345678901234567890123456789012345678901234567890123")]
    public void RejectsAnEmptySsidOrAPasswordOutsideEightToSixtyThree(string ssid, string password)
    {
        Assert.Throws<ArgumentException>(() => WiFiQrPayloadBuilder.Build(new HotspotConfiguration(ssid, password, HotspotBand.Auto, HotspotAuthentication.Wpa2)));
    }
}

public class HotspotHealthEvaluatorTests
{
    [Theory]
    [InlineData(0, 1, true, false, 90, "Excellent")]
    [InlineData(0, 3, true, false, 70, "Good")]
    [InlineData(0, 0, true, true, 85, "Good")]
    [InlineData(1, 1, true, false, 65, "Needs attention")]
    [InlineData(0, 2, false, false, 40, "Needs attention")]
    [InlineData(2, 2, true, false, 30, "Critical")]
    [InlineData(3, 0, false, true, 0, "Critical")]
    public void ScoresFindingsSupportAndStatusWithinZeroToHundred(int errors, int warnings, bool supported, bool unavailable, int score, string grade)
    {
        var findings = Enumerable.Repeat(DiagnosticSeverity.Error, errors)
            .Concat(Enumerable.Repeat(DiagnosticSeverity.Warning, warnings))
            .Append(DiagnosticSeverity.Info)
            .Select(severity => new DiagnosticFinding("CODE", "Title", null, severity, false, null))
            .ToArray();
        var status = new HotspotStatusSnapshot(unavailable ? HotspotState.Unavailable : HotspotState.Off, 0, 8, null, "Code", null, DateTimeOffset.Now);

        var health = HotspotHealthEvaluator.Evaluate(
            Capabilities(supported ? HotspotSupportLevel.Supported : HotspotSupportLevel.DisabledByHardware),
            new DiagnosticReport(DateTimeOffset.Now, "Windows", false, findings),
            status);

        Assert.Equal(new HotspotHealthScore(score, grade), health);
    }

    internal static HotspotCapabilities Capabilities(
        HotspotSupportLevel overall = HotspotSupportLevel.Supported,
        bool supports2_4GHz = true,
        bool supports5GHz = true,
        bool supportsWpa3Transition = false)
    {
        return new HotspotCapabilities("Windows", false, false, overall, supports2_4GHz, supports5GHz, false, supportsWpa3Transition, 8);
    }
}

public class SmartHotspotAdvisorTests
{
    private static readonly Guid Ethernet = Guid.NewGuid();
    private static readonly Guid Phone = Guid.NewGuid();
    private static readonly Guid Vpn = Guid.NewGuid();

    [Fact]
    public void PrefersTheDefaultOnlineSourceAndFlagsItsVpn()
    {
        var recommendation = SmartHotspotAdvisor.Recommend(
            [Source(Ethernet, AdapterKind.Ethernet), Source(Vpn, AdapterKind.Vpn, isDefault: true, isVpn: true), Source(Phone, AdapterKind.Cellular, ConnectivityLevel.LocalAccess)],
            HotspotHealthEvaluatorTests.Capabilities());

        Assert.Equal(new SmartHotspotRecommendation(Vpn, HotspotBand.FiveGHz, HotspotAuthentication.Wpa2, true), recommendation);
    }

    [Fact]
    public void PrefersAnUnmeteredSourceWhenNoneIsDefault()
    {
        var recommendation = SmartHotspotAdvisor.Recommend(
            [Source(Phone, AdapterKind.Cellular, isMetered: true), Source(Ethernet, AdapterKind.Ethernet)],
            HotspotHealthEvaluatorTests.Capabilities(supports5GHz: false, supportsWpa3Transition: true));

        Assert.Equal(new SmartHotspotRecommendation(Ethernet, HotspotBand.TwoPointFourGHz, HotspotAuthentication.Wpa3Transition, false), recommendation);
    }

    [Fact]
    public void KeepsAutoBandForAWiFiSource()
    {
        var recommendation = SmartHotspotAdvisor.Recommend([Source(Phone, AdapterKind.WiFi)], HotspotHealthEvaluatorTests.Capabilities());

        Assert.Equal(HotspotBand.Auto, recommendation.Band);
    }

    [Fact]
    public void FallsBackToTheFirstSourceOrNone()
    {
        var offline = SmartHotspotAdvisor.Recommend(
            [Source(Phone, AdapterKind.Cellular, ConnectivityLevel.None), Source(Ethernet, AdapterKind.Ethernet, ConnectivityLevel.LocalAccess)],
            HotspotHealthEvaluatorTests.Capabilities(supports2_4GHz: false, supports5GHz: false));
        var none = SmartHotspotAdvisor.Recommend([], HotspotHealthEvaluatorTests.Capabilities());

        Assert.Equal(new SmartHotspotRecommendation(Phone, HotspotBand.Auto, HotspotAuthentication.Wpa2, false), offline);
        Assert.Null(none.SourceAdapterId);
        Assert.False(none.UsesVpn);
    }

    private static InternetSourceInfo Source(
        Guid id,
        AdapterKind kind,
        ConnectivityLevel connectivity = ConnectivityLevel.InternetAccess,
        bool isDefault = false,
        bool isMetered = false,
        bool isVpn = false)
    {
        return new InternetSourceInfo(id, "Profile", kind, connectivity, isDefault, isMetered, isVpn, null, DomainConnectivity.None, null);
    }
}
