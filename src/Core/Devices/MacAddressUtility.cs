using System;
using System.Linq;
using System.Text;

namespace FreeWiFiHotspot.Core.Devices;

public static class MacAddressUtility
{
    /// <summary>
    /// Gives one spelling, "AA:BB:CC:DD:EE:FF", for the colon, dash, dot (aabb.ccdd.eeff) and bare
    /// forms, so the same device is one key whatever reported it; "" for anything else.
    /// </summary>
    public static string Normalize(string? macAddress)
    {
        if (macAddress is null)
        {
            return string.Empty;
        }

        var digits = new StringBuilder(12);
        foreach (var character in macAddress.Trim())
        {
            if (character is ':' or '-' or '.')
            {
                continue;
            }

            if (!Uri.IsHexDigit(character))
            {
                return string.Empty;
            }

            digits.Append(char.ToUpperInvariant(character));
        }

        return digits.Length == 12
            ? string.Join(":", Enumerable.Range(0, 6).Select(index => digits.ToString(index * 2, 2)))
            : string.Empty;
    }
}
