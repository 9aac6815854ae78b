/*
 * Builds the text of a Wi-Fi join QR code from a hotspot configuration. It rejects an empty
 * network name and a password outside 8 to 63 characters. Characters that the format uses as
 * separators are escaped with a backslash.
 */
using System;
using System.Text;
using FreeWiFiHotspot.Core.Models;

namespace FreeWiFiHotspot.Core.Qr;

public static class WiFiQrPayloadBuilder
{
    /// <summary>
    /// The Wi-Fi join text that phone cameras read: WIFI:T:&lt;WPA|SAE&gt;;S:&lt;ssid&gt;;P:&lt;password&gt;;;
    /// </summary>
    public static string Build(HotspotConfiguration configuration)
    {
        if (string.IsNullOrEmpty(configuration.Ssid))
        {
            throw new ArgumentException("The network name must not be empty.", nameof(configuration));
        }

        // The length counts UTF-16 characters, not bytes. A null password fails here, before
        // Escape would read it.
        if (configuration.Password is null || configuration.Password.Length is < 8 or > 63)
        {
            throw new ArgumentException("The password must have 8 to 63 characters.", nameof(configuration));
        }

        // WPA3-only networks are joined as SAE; WPA2 and transition mode are joined as WPA.
        var type = configuration.Authentication == HotspotAuthentication.Wpa3 ? "SAE" : "WPA";
        return $"WIFI:T:{type};S:{Escape(configuration.Ssid)};P:{Escape(configuration.Password)};;";
    }

    private static string Escape(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Example: the name a;b becomes a\;b, so the reader does not end the name at the
            // semicolon.
            if (character is '\\' or ';' or ',' or ':' or '"')
            {
                builder.Append('\\');
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
