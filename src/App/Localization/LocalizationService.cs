using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using Microsoft.Win32;

namespace FreeWiFiHotspot.App.Localization;

/// <summary>
/// The app's strings (Strings.resx) for the current UI culture. The window binds its labels to
/// the indexer, so a Windows locale change refreshes them all.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private static readonly ResourceManager Strings = new("FreeWiFiHotspot.App.Localization.Strings", typeof(LocalizationService).Assembly);

    private LocalizationService()
    {
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public static LocalizationService Instance { get; } = new();

    /// <summary>
    /// Raised on a Windows locale change, from the thread that watches system events.
    /// </summary>
    public event EventHandler? CultureChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A missing key shows as the key itself, so a gap shows instead of a blank label.
    /// </summary>
    public string this[string key] => Strings.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.Locale)
        {
            return;
        }

        // The culture objects cache the regional settings they were made with.
        CultureInfo.CurrentCulture.ClearCachedData();
        CultureInfo.CurrentUICulture.ClearCachedData();
        // "Item[]" tells WPF that every indexer binding is stale.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
