using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace FreeWiFiHotspot.App.Theming;

/// <summary>
/// Puts light or dark brushes into the application resources after the Windows app theme
/// setting; the window uses them as dynamic resources, so a change shows at once.
/// </summary>
public sealed class ThemeService
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    [
        ("WindowBackgroundBrush", Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x20, 0x20, 0x20)),
        ("SurfaceBrush", Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x2B, 0x2B, 0x2B)),
        ("TextBrush", Color.FromRgb(0x1B, 0x1B, 0x1B), Color.FromRgb(0xF0, 0xF0, 0xF0)),
        ("BorderBrush", Color.FromRgb(0xD0, 0xD0, 0xD0), Color.FromRgb(0x45, 0x45, 0x45)),
        ("AccentBrush", Color.FromRgb(0x00, 0x67, 0xC0), Color.FromRgb(0x4C, 0xC2, 0xFF))
    ];

    private ThemeService()
    {
    }

    public static ThemeService Instance { get; } = new();

    public void Initialize()
    {
        Apply();
        // Windows reports a change of the app theme as a General preference change.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
            {
                Application.Current.Dispatcher.InvokeAsync(Apply);
            }
        };
    }

    private static void Apply()
    {
        // AppsUseLightTheme is 0 for dark; Windows without the setting is light.
        var light = Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is not int value || value != 0;
        foreach (var (key, lightColor, darkColor) in Palette)
        {
            var brush = new SolidColorBrush(light ? lightColor : darkColor);
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
    }
}
