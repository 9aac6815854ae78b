/*
 * Drives a hotspot dashboard. It loads saved settings, discovers adapters and internet sources,
 * evaluates radio capabilities, and exposes commands to start and stop the hotspot and the wired
 * (ICS) router, run diagnostics and repair, save automation settings and block devices.
 * InitializeAsync runs one full RefreshAllAsync, then starts PollAsync, which calls
 * RefreshDashboardAsync every two seconds; a one-slot semaphore lets only one dashboard refresh
 * run at a time. Every command is gated on IsBusy, and RaiseCommandState re-queries them whenever
 * a gating property changes. The cached capabilities, status and diagnostics feed the health score
 * and are reused to re-render text when the culture changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FreeWiFiHotspot.App.Localization;
using FreeWiFiHotspot.App.Services;
using FreeWiFiHotspot.Core.Abstractions;
using FreeWiFiHotspot.Core.Intelligence;
using FreeWiFiHotspot.Core.Models;
using FreeWiFiHotspot.Core.Qr;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FreeWiFiHotspot.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Every service call, the poll loop and the auto-stop timer take their token from this source.
    /// It is cancelled once, in DisposeAsync, which stops all pending work together.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Capacity of one. RefreshDashboardAsync waits on it with a zero timeout, so an overlapping
    /// refresh (a poll tick during a command's own refresh) is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly IAdapterDiscovery _adapterDiscovery;
    private readonly IInternetSourceDetector _sourceDetector;
    private readonly INetworkCapabilityEngine _capabilityEngine;
    private readonly IMobileHotspotEngine _hotspotEngine;
    private readonly IDiagnosticsEngine _diagnosticsEngine;
    private readonly IConnectedDeviceService _deviceService;
    private readonly IDeviceControlService _deviceControlService;
    private readonly IIcsEngine _icsEngine;
    private readonly IHotspotRepairService _repairService;
    private readonly ITrafficMonitor _trafficMonitor;
    private readonly IAutoRecoveryService _recoveryService;
    private readonly AppSettingsStore _settingsStore;
    private readonly DeviceRegistryStore _deviceRegistry;
    private readonly StartupRegistrationService _startupRegistration;
    private readonly QrImageService _qrImageService;
    /// <summary>
    /// Kept so DisposeAsync can wait for the loop to finish before it disposes what the loop uses.
    /// </summary>
    private Task? _pollTask;
    /// <summary>
    /// Null when no auto-stop is pending. ScheduleAutoStop replaces it each time it is called, and
    /// it is linked to the lifetime source.
    /// </summary>
    private CancellationTokenSource? _autoStopCancellation;
    private BandChoice _selectedBand;
    private AuthenticationChoice _selectedAuthentication;
    private AutoStopChoice _selectedAutoStop;
    private InternetSourceInfo? _selectedSource;
    private NetworkAdapterInfo? _selectedWiredTarget;
    /// <summary>
    /// Assigned to the field directly, so no QR image is built until InitializeAsync sets Ssid
    /// through the property.
    /// </summary>
    private string _ssid = "FreeWiFi-8";
    private string _password = string.Empty;
    private bool _autoRecoveryEnabled = true;
    private bool _startWithWindows;
    private bool _startHotspotOnLaunch;
    private bool _isBusy;
    private bool _isHotspotOn;
    private bool _isWiredRouterOn;
    private string _stateDisplay = L("CheckingHotspot");
    private string _resultMessage = L("Ready");
    private string _capabilitySummary = L("DetectingCapabilities");
    private string _downloadRate = "0 B/s";
    private string _uploadRate = "0 B/s";
    private string _trafficAdapter = L("WaitingSourceAdapter");
    private string _deviceSummary = L("NoDevices");
    private string _wiredRouterStatus = L("WiredRouterOff");
    private BitmapImage? _qrImage;
    /// <summary>
    /// Stays a dash until UpdateHealthScore has both capabilities and a diagnostics report.
    /// </summary>
    private string _healthScoreText = "—";
    private string _healthSummary = L("HealthNeedsAttention");
    private string _smartRecommendationText = L("DetectingCapabilities");
    /// <summary>
    /// Set at the start of InitializeAsync so a second call returns at once. OnCultureChanged also
    /// reads it to decide whether the traffic placeholder is still shown.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Cached results of the last refreshes. UpdateHealthScore, OnCultureChanged and the command
    /// predicates read them without calling the services again.
    /// </summary>
    private HotspotCapabilities? _lastCapabilities;
    private HotspotStatusSnapshot? _lastStatus;
    private DiagnosticReport? _lastDiagnostics;
    private SmartHotspotRecommendation? _smartRecommendation;

    public MainViewModel(
        IAdapterDiscovery adapterDiscovery,
        IInternetSourceDetector sourceDetector,
        INetworkCapabilityEngine capabilityEngine,
        IMobileHotspotEngine hotspotEngine,
        IDiagnosticsEngine diagnosticsEngine,
        IConnectedDeviceService deviceService,
        IDeviceControlService deviceControlService,
        IIcsEngine icsEngine,
        IHotspotRepairService repairService,
        ITrafficMonitor trafficMonitor,
        IAutoRecoveryService recoveryService,
        AppSettingsStore settingsStore,
        DeviceRegistryStore deviceRegistry,
        StartupRegistrationService startupRegistration,
        QrImageService qrImageService)
    {
        _adapterDiscovery = adapterDiscovery;
        _sourceDetector = sourceDetector;
        _capabilityEngine = capabilityEngine;
        _hotspotEngine = hotspotEngine;
        _diagnosticsEngine = diagnosticsEngine;
        _deviceService = deviceService;
        _deviceControlService = deviceControlService;
        _icsEngine = icsEngine;
        _repairService = repairService;
        _trafficMonitor = trafficMonitor;
        _recoveryService = recoveryService;
        _settingsStore = settingsStore;
        _deviceRegistry = deviceRegistry;
        _startupRegistration = startupRegistration;
        _qrImageService = qrImageService;

        // Entry 0 (Automatic) is the default and the fallback. OnCultureChanged rebuilds the same
        // three values, so lookups by band value keep finding a match.
        BandOptions = new ObservableCollection<BandChoice>
        {
            new(L("Automatic"), HotspotBand.Auto),
            new("2.4 GHz", HotspotBand.TwoPointFourGHz),
            new("5 GHz", HotspotBand.FiveGHz)
        };

        // Starts with only WPA2. UpdateCapabilityChoices rebuilds this list once capabilities are
        // known.
        AuthenticationOptions = new ObservableCollection<AuthenticationChoice>
        {
            new("WPA2", HotspotAuthentication.Wpa2)
        };

        AutoStopOptions = CreateAutoStopOptions();

        // Pointing the selections at real entries keeps them non-null before settings load,
        // because CurrentConfiguration dereferences all three.
        _selectedBand = BandOptions[0];
        _selectedAuthentication = AuthenticationOptions[0];
        _selectedAutoStop = AutoStopOptions[0];

        // Each predicate reads IsBusy and the current state. RaiseCommandState re-raises all of
        // them when IsBusy, IsHotspotOn, IsWiredRouterOn, SelectedSource or SelectedWiredTarget
        // changes.
        StartCommand = new AsyncCommand(StartAsync, () => !IsBusy && !IsHotspotOn);
        StopCommand = new AsyncCommand(StopAsync, () => !IsBusy && IsHotspotOn);
        RefreshCommand = new AsyncCommand(() => RefreshAllAsync(true), () => !IsBusy);
        DiagnosticsCommand = new AsyncCommand(RunDiagnosticsAsync, () => !IsBusy);
        // Wired sharing needs the hotspot off, a source that has an adapter id and a chosen wired
        // target. StartWiredRouterAsync checks the last two again.
        StartWiredRouterCommand = new AsyncCommand(
            StartWiredRouterAsync,
            () => !IsBusy && !IsHotspotOn && !IsWiredRouterOn && SelectedSource?.AdapterId is not null && SelectedWiredTarget is not null);
        StopWiredRouterCommand = new AsyncCommand(StopWiredRouterAsync, () => !IsBusy && IsWiredRouterOn);
        ApplySmartRecommendationCommand = new AsyncCommand(ApplySmartRecommendationAsync, () => !IsBusy && _smartRecommendation is not null);
        FixHotspotCommand = new AsyncCommand(FixHotspotAsync, () => !IsBusy && _lastCapabilities is not null);
        SaveAutomationCommand = new AsyncCommand(SaveAutomationAsync, () => !IsBusy);
        // A device without an IP address cannot be toggled.
        ToggleDeviceBlockCommand = new AsyncCommand<ConnectedDeviceInfo>(
            ToggleDeviceBlockAsync,
            device => !IsBusy && !string.IsNullOrWhiteSpace(device.IpAddress));

        // Both handlers are removed in DisposeAsync.
        _recoveryService.RecoveryStatusChanged += OnRecoveryStatusChanged;
        LocalizationService.Instance.CultureChanged += OnCultureChanged;
    }

    public ObservableCollection<BandChoice> BandOptions { get; }
    public ObservableCollection<AuthenticationChoice> AuthenticationOptions { get; }
    public ObservableCollection<AutoStopChoice> AutoStopOptions { get; }
    public ObservableCollection<InternetSourceInfo> Sources { get; } = [];
    public ObservableCollection<NetworkAdapterInfo> Adapters { get; } = [];
    public ObservableCollection<ConnectedDeviceInfo> Devices { get; } = [];
    public ObservableCollection<NetworkAdapterInfo> WiredTargets { get; } = [];
    public ObservableCollection<DiagnosticFinding> Findings { get; } = [];

    public AsyncCommand StartCommand { get; }
    public AsyncCommand StopCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand DiagnosticsCommand { get; }
    public AsyncCommand StartWiredRouterCommand { get; }
    public AsyncCommand StopWiredRouterCommand { get; }
    public AsyncCommand ApplySmartRecommendationCommand { get; }
    public AsyncCommand FixHotspotCommand { get; }
    public AsyncCommand SaveAutomationCommand { get; }
    public AsyncCommand<ConnectedDeviceInfo> ToggleDeviceBlockCommand { get; }

    /// <summary>
    /// An SSID change rebuilds the QR image; the setter skips the rebuild when the value is
    /// unchanged.
    /// </summary>
    public string Ssid
    {
        get => _ssid;
        set
        {
            if (SetProperty(ref _ssid, value))
            {
                UpdateQr();
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value))
            {
                UpdateQr();
            }
        }
    }

    /// <summary>
    /// Unlike Ssid, Password and SelectedAuthentication, a band change does not rebuild the QR
    /// image.
    /// </summary>
    public BandChoice SelectedBand
    {
        get => _selectedBand;
        set => SetProperty(ref _selectedBand, value);
    }

    public AuthenticationChoice SelectedAuthentication
    {
        get => _selectedAuthentication;
        set
        {
            if (SetProperty(ref _selectedAuthentication, value))
            {
                UpdateQr();
            }
        }
    }

    public AutoStopChoice SelectedAutoStop
    {
        get => _selectedAutoStop;
        set => SetProperty(ref _selectedAutoStop, value);
    }

    /// <summary>
    /// The selected source is excluded from the wired targets, so a new source rebuilds that list
    /// and re-evaluates the wired router command.
    /// </summary>
    public InternetSourceInfo? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (SetProperty(ref _selectedSource, value))
            {
                UpdateWiredTargets();
                RaiseCommandState();
            }
        }
    }

    public NetworkAdapterInfo? SelectedWiredTarget
    {
        get => _selectedWiredTarget;
        set
        {
            if (SetProperty(ref _selectedWiredTarget, value))
            {
                RaiseCommandState();
            }
        }
    }

    public bool AutoRecoveryEnabled
    {
        get => _autoRecoveryEnabled;
        set => SetProperty(ref _autoRecoveryEnabled, value);
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetProperty(ref _startWithWindows, value);
    }

    public bool StartHotspotOnLaunch
    {
        get => _startHotspotOnLaunch;
        set => SetProperty(ref _startHotspotOnLaunch, value);
    }

    /// <summary>
    /// Every command predicate reads this, so each change re-raises command state.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandState();
            }
        }
    }

    public bool IsHotspotOn
    {
        get => _isHotspotOn;
        private set
        {
            if (SetProperty(ref _isHotspotOn, value))
            {
                RaiseCommandState();
            }
        }
    }

    public bool IsWiredRouterOn
    {
        get => _isWiredRouterOn;
        private set
        {
            if (SetProperty(ref _isWiredRouterOn, value))
            {
                RaiseCommandState();
            }
        }
    }

    public string StateDisplay
    {
        get => _stateDisplay;
        private set => SetProperty(ref _stateDisplay, value);
    }

    public string ResultMessage
    {
        get => _resultMessage;
        private set => SetProperty(ref _resultMessage, value);
    }

    public string CapabilitySummary
    {
        get => _capabilitySummary;
        private set => SetProperty(ref _capabilitySummary, value);
    }

    public string DownloadRate
    {
        get => _downloadRate;
        private set => SetProperty(ref _downloadRate, value);
    }

    public string UploadRate
    {
        get => _uploadRate;
        private set => SetProperty(ref _uploadRate, value);
    }

    public string TrafficAdapter
    {
        get => _trafficAdapter;
        private set => SetProperty(ref _trafficAdapter, value);
    }

    public string DeviceSummary
    {
        get => _deviceSummary;
        private set => SetProperty(ref _deviceSummary, value);
    }

    public string WiredRouterStatus
    {
        get => _wiredRouterStatus;
        private set => SetProperty(ref _wiredRouterStatus, value);
    }

    public string HealthScoreText
    {
        get => _healthScoreText;
        private set => SetProperty(ref _healthScoreText, value);
    }

    public string HealthSummary
    {
        get => _healthSummary;
        private set => SetProperty(ref _healthSummary, value);
    }

    public string SmartRecommendationText
    {
        get => _smartRecommendationText;
        private set => SetProperty(ref _smartRecommendationText, value);
    }

    public BitmapImage? QrImage
    {
        get => _qrImage;
        private set => SetProperty(ref _qrImage, value);
    }

    /// <summary>
    /// Runs its steps in a fixed order. It loads settings and applies them through the property
    /// setters, so the QR image gets built. It registers startup only when the setting is on; it
    /// never unregisters here. It does a full refresh without toggling IsBusy, which is already
    /// true, passing the saved source and authentication as preferences. Only then does it start
    /// polling and, if configured, start the hotspot.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        IsBusy = true;

        try
        {
            HotspotConfiguration settings;
            try
            {
                settings = await _settingsStore.LoadAsync(_lifetimeCancellation.Token);
                Ssid = settings.Ssid;
                Password = settings.Password;
                // First throws if the saved band matches none of the three entries. The general
                // catch below then reports initialization failure.
                SelectedBand = BandOptions.First(choice => choice.Value == settings.Band);
                AutoRecoveryEnabled = settings.AutoRecoveryEnabled;
                StartWithWindows = settings.StartWithWindows;
                StartHotspotOnLaunch = settings.StartHotspotOnLaunch;
                // Saved minutes that match no option fall back to entry 0 (Never). For example, 45
                // matches none of 0, 30, 60 and 120.
                SelectedAutoStop = AutoStopOptions.FirstOrDefault(choice => choice.Minutes == settings.AutoStopMinutes) ?? AutoStopOptions[0];
                if (settings.StartWithWindows)
                {
                    _startupRegistration.SetEnabled(true);
                }

                await RefreshAllAsync(false, settings.SourceAdapterId, settings.Authentication);
                _pollTask = PollAsync(_lifetimeCancellation.Token);

                // The refresh above has just set IsHotspotOn and IsWiredRouterOn, so auto-start is
                // skipped if either is already on.
                if (settings.StartHotspotOnLaunch && !IsHotspotOn && !IsWiredRouterOn)
                {
                    await StartAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                ResultMessage = Format("InitializationFailedFormat", exception.Message);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The order matters. It cancels everything, detaches the event handlers, waits for the poll
    /// loop to finish, and only then disposes the services and synchronization objects the loop
    /// uses.
    /// </summary>
    public async Task DisposeAsync()
    {
        _lifetimeCancellation.Cancel();
        _autoStopCancellation?.Cancel();
        _autoStopCancellation?.Dispose();
        _recoveryService.RecoveryStatusChanged -= OnRecoveryStatusChanged;
        LocalizationService.Instance.CultureChanged -= OnCultureChanged;

        // Awaiting the poll task before disposing the services, the gate and the token source
        // keeps a tick that is still running from touching a disposed registry or semaphore.
        if (_pollTask is not null)
        {
            try
            {
                await _pollTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after polling has ended, because each tick calls into the registry.
        await _recoveryService.DisposeAsync();
        await _deviceRegistry.DisposeAsync();

        _refreshGate.Dispose();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Snapshots the current UI selections. SourceAdapterId is null when no source is selected.
    /// </summary>
    private HotspotConfiguration CurrentConfiguration()
    {
        return new HotspotConfiguration(
            Ssid,
            Password,
            SelectedBand.Value,
            SelectedAuthentication.Value,
            SelectedSource?.AdapterId,
            AutoRecoveryEnabled,
            StartWithWindows,
            StartHotspotOnLaunch,
            SelectedAutoStop.Minutes);
    }

    /// <summary>
    /// It saves settings first, then starts the hotspot. On success it begins recovery monitoring
    /// (if enabled) and the auto-stop timer. The dashboard refresh at the end sets IsHotspotOn,
    /// which flips Start and Stop.
    /// </summary>
    private async Task StartAsync()
    {
        IsBusy = true;
        ResultMessage = L("ApplyingSettings");
        var configuration = CurrentConfiguration();

        try
        {
            // A failure to save settings is only a warning. The hotspot still starts with the
            // in-memory configuration, and the warning stays in front of the start result.
            string? saveWarning = null;
            try
            {
                await _settingsStore.SaveAsync(configuration, _lifetimeCancellation.Token);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                ResultMessage = saveWarning = Format("SettingsSaveWarningFormat", exception.Message);
            }

            var result = await _hotspotEngine.StartAsync(configuration, _lifetimeCancellation.Token);
            // With a warning, both texts are joined with a space: the warning, then the engine's
            // message.
            ResultMessage = saveWarning is null ? result.Message : $"{saveWarning} {result.Message}";

            if (result.Succeeded && configuration.AutoRecoveryEnabled)
            {
                _recoveryService.BeginMonitoring(configuration);
            }

            if (result.Succeeded)
            {
                // With 0 minutes this only cancels a previous timer and schedules none.
                ScheduleAutoStop(configuration.AutoStopMinutes);
            }

            await RefreshDashboardAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("StartFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Recovery monitoring and the pending auto-stop are cancelled before the stop call. Neither
    /// stays active once the user has asked to stop, even if the stop call then fails.
    /// </summary>
    private async Task StopAsync()
    {
        IsBusy = true;
        ResultMessage = L("StoppingHotspot");
        _recoveryService.StopMonitoring();
        _autoStopCancellation?.Cancel();

        try
        {
            var result = await _hotspotEngine.StopAsync(_lifetimeCancellation.Token);
            ResultMessage = result.Message;
            await RefreshDashboardAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("StopFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Performs the full refresh pipeline: adapters, sources, source selection, wired targets,
    /// capabilities for that source, the smart recommendation, wired router state, the dashboard
    /// and diagnostics. Capabilities depend on the selected source, so the source must be settled
    /// first. IsBusy is toggled only when showBusy is true.
    /// </summary>
    private async Task RefreshAllAsync(
        bool showBusy,
        Guid? preferredSourceId = null,
        HotspotAuthentication? preferredAuthentication = null)
    {
        if (showBusy)
        {
            IsBusy = true;
        }

        try
        {
            var adapters = await _adapterDiscovery.DiscoverAsync(_lifetimeCancellation.Token);
            Replace(Adapters, adapters);

            // A preferred id from saved settings wins over the current selection. It is captured
            // before Sources is replaced.
            var selectedId = preferredSourceId ?? SelectedSource?.AdapterId;
            var sources = await _sourceDetector.DetectAsync(_lifetimeCancellation.Token);
            Replace(Sources, sources);

            // Picks the source in order: the matching id, then the system default, then the first
            // entry. It is null when no source is detected.
            SelectedSource = Sources.FirstOrDefault(source => source.AdapterId == selectedId)
                ?? Sources.FirstOrDefault(source => source.IsDefault)
                ?? Sources.FirstOrDefault();

            // The SelectedSource setter rebuilds targets only when the selection changes. Adapters
            // was just replaced, so the targets are rebuilt here regardless.
            UpdateWiredTargets();

            var capabilities = await _capabilityEngine.EvaluateAsync(
                SelectedSource?.AdapterId,
                _lifetimeCancellation.Token);

            _lastCapabilities = capabilities;
            // The advisor gets the raw detected list plus the capabilities of the selected source.
            _smartRecommendation = SmartHotspotAdvisor.Recommend(sources, capabilities);
            SmartRecommendationText = BuildSmartRecommendation(_smartRecommendation);
            // A null preference (every refresh except the first) keeps the current authentication
            // if it is still offered.
            UpdateCapabilityChoices(capabilities, preferredAuthentication);
            CapabilitySummary = BuildCapabilitySummary(capabilities);
            await RefreshWiredRouterStateAsync(_lifetimeCancellation.Token);
            await RefreshDashboardAsync(_lifetimeCancellation.Token);
            // Runs without the busy toggle or the summary message. On the first run this supplies
            // _lastDiagnostics, so the health score can be computed.
            await RunDiagnosticsAsync(setBusy: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("RefreshFailedFormat", exception.Message);
        }
        finally
        {
            if (showBusy)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Refreshes hotspot status, connected devices and traffic for the selected source. If the gate
    /// is already held, it returns at once. A refresh skipped this way is caught up by the next
    /// poll tick, at most two seconds later.
    /// </summary>
    private async Task RefreshDashboardAsync(CancellationToken cancellationToken)
    {
        if (!await _refreshGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            var status = await _hotspotEngine.GetStatusAsync(SelectedSource?.AdapterId, cancellationToken);
            _lastStatus = status;
            // IsHotspotOn is derived only here, from the reported state, so Start and Stop follow
            // the real hotspot and not the last command.
            IsHotspotOn = status.State == HotspotState.On;
            StateDisplay = BuildStateDisplay(status);
            // Runs after _lastStatus is stored, because the evaluator reads it.
            UpdateHealthScore();

            var deviceSnapshot = await _deviceService.GetConnectedDevicesAsync(SelectedSource?.AdapterId, cancellationToken);
            // The list the registry returns, not the raw snapshot, is what is shown and counted.
            var observedDevices = await _deviceRegistry.ObserveAsync(deviceSnapshot, cancellationToken);
            Replace(Devices, observedDevices);
            DeviceSummary = BuildDeviceSummary(observedDevices.Count);

            var sample = await _trafficMonitor.SampleAsync(SelectedSource?.AdapterId, cancellationToken);
            // A null sample leaves the previous rates and adapter name on screen.
            if (sample is not null)
            {
                DownloadRate = FormatRate(sample.DownloadBytesPerSecond);
                UploadRate = FormatRate(sample.UploadBytesPerSecond);
                TrafficAdapter = sample.AdapterName;
            }
        }
        finally
        {
            // Released in finally, so a failed refresh does not leave the gate held and block
            // every later refresh.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// The parameterless overload bound to the command shows busy state and a summary message.
    /// </summary>
    private Task RunDiagnosticsAsync() => RunDiagnosticsAsync(setBusy: true);

    private async Task StartWiredRouterAsync()
    {
        // The pattern match pulls the adapter id out as a non-null Guid. It repeats the command's
        // guard in case the method runs while the predicate is stale.
        if (SelectedSource?.AdapterId is not Guid publicAdapterId || SelectedWiredTarget is null)
        {
            ResultMessage = L("SelectWiredTarget");
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _icsEngine.EnableAsync(
                publicAdapterId,
                SelectedWiredTarget.Id,
                _lifetimeCancellation.Token);
            ResultMessage = result.Message;
            await RefreshWiredRouterStateAsync(_lifetimeCancellation.Token);
            await RunDiagnosticsAsync(setBusy: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("WiredRouterFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task StopWiredRouterAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _icsEngine.DisableAsync(_lifetimeCancellation.Token);
            ResultMessage = result.Message;
            await RefreshWiredRouterStateAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("WiredRouterFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// IsWiredRouterOn is true only when sharing is on and managed by this application. Sharing
    /// enabled from elsewhere shows WiredRouterExternal and leaves the Stop command disabled. A
    /// failure reason takes priority over every other status.
    /// </summary>
    private async Task RefreshWiredRouterStateAsync(CancellationToken cancellationToken)
    {
        var state = await _icsEngine.GetStateAsync(cancellationToken);
        IsWiredRouterOn = state.IsEnabled && state.IsManagedByApplication;
        WiredRouterStatus = !string.IsNullOrWhiteSpace(state.FailureReason)
            ? Format("WiredRouterUnavailableFormat", state.FailureReason)
            : state.IsEnabled && state.IsManagedByApplication
                ? Format("WiredRouterOnFormat", state.PublicAdapterName, state.PrivateAdapterName)
                : state.IsEnabled
                    ? L("WiredRouterExternal")
                    : L("WiredRouterOff");
    }

    /// <summary>
    /// Candidates are physical Ethernet adapters other than the selected source. The previous
    /// target is kept by id if it is still present; otherwise the first adapter that is Up is
    /// chosen, then the first candidate, then null.
    /// </summary>
    private void UpdateWiredTargets()
    {
        var selectedId = SelectedWiredTarget?.Id;
        var targets = Adapters
            .Where(adapter => adapter.Kind == AdapterKind.Ethernet
                              && adapter.IsHardwareInterface
                              && adapter.Id != SelectedSource?.AdapterId)
            .ToArray();

        Replace(WiredTargets, targets);
        SelectedWiredTarget = WiredTargets.FirstOrDefault(adapter => adapter.Id == selectedId)
                              ?? WiredTargets.FirstOrDefault(adapter => adapter.Status == System.Net.NetworkInformation.OperationalStatus.Up)
                              ?? WiredTargets.FirstOrDefault();
    }

    /// <summary>
    /// The new state is the opposite of the device's current flag. The registry is updated only
    /// after the control service succeeds, so the stored flag follows what was actually applied.
    /// </summary>
    private async Task ToggleDeviceBlockAsync(ConnectedDeviceInfo device)
    {
        IsBusy = true;
        var blocked = !device.IsBlocked;

        try
        {
            var result = await _deviceControlService.SetInternetBlockedAsync(
                device,
                blocked,
                _lifetimeCancellation.Token);
            ResultMessage = result.Message;

            if (result.Succeeded)
            {
                await _deviceRegistry.SetBlockedAsync(device.MacAddress, blocked, _lifetimeCancellation.Token);
                await RefreshDashboardAsync(_lifetimeCancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Changes selections only; it neither saves nor starts anything. If the recommended source is
    /// not in the list, the current source is kept. Band and authentication fall back to their
    /// first entries. The SelectedSource and SelectedAuthentication setters still rebuild wired
    /// targets and the QR image.
    /// </summary>
    private Task ApplySmartRecommendationAsync()
    {
        var recommendation = _smartRecommendation;
        if (recommendation is null)
        {
            return Task.CompletedTask;
        }

        SelectedSource = Sources.FirstOrDefault(source => source.AdapterId == recommendation.SourceAdapterId)
            ?? SelectedSource;
        SelectedBand = BandOptions.FirstOrDefault(choice => choice.Value == recommendation.Band)
            ?? BandOptions[0];
        SelectedAuthentication = AuthenticationOptions.FirstOrDefault(choice => choice.Value == recommendation.Authentication)
            ?? AuthenticationOptions[0];
        ResultMessage = L("SmartApplied");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Health text and findings come straight from the repair result rather than through
    /// UpdateHealthScore. For example, 3 of 4 successful actions that moved the score from 40 to 85
    /// are passed to the message as 3, 4, 40, 85.
    /// </summary>
    private async Task FixHotspotAsync()
    {
        IsBusy = true;
        ResultMessage = L("RepairRunning");

        try
        {
            var result = await _repairService.RepairAsync(
                SelectedSource?.AdapterId,
                CurrentConfiguration(),
                _lifetimeCancellation.Token);

            _lastDiagnostics = result.FinalDiagnostics;
            Replace(Findings, result.FinalDiagnostics.Findings);
            HealthScoreText = $"{result.After.Score}/100";
            HealthSummary = LocalizeHealthGrade(result.After.Grade);

            var success = result.Actions.Count(action => action.Succeeded);
            ResultMessage = Format("RepairCompleteFormat", success, result.Actions.Count, result.Before.Score, result.After.Score);
            await RefreshDashboardAsync(_lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("RepairFailedFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves settings, then applies the startup registration, which can enable or disable it. If
    /// the hotspot is running, the auto-stop is rescheduled from now: choosing 30 minutes ten
    /// minutes into a session stops it 30 minutes after saving.
    /// </summary>
    private async Task SaveAutomationAsync()
    {
        IsBusy = true;
        try
        {
            var configuration = CurrentConfiguration();
            await _settingsStore.SaveAsync(configuration, _lifetimeCancellation.Token);
            var result = _startupRegistration.SetEnabled(configuration.StartWithWindows);
            ResultMessage = result.Succeeded ? L("AutomationSaved") : result.Message;

            if (IsHotspotOn)
            {
                ScheduleAutoStop(configuration.AutoStopMinutes);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            ResultMessage = Format("SettingsSaveWarningFormat", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancels and disposes the old timer first, so at most one auto-stop is pending. The new
    /// source is linked to the lifetime source, so DisposeAsync also cancels it. The task is not
    /// awaited, and RunAutoStopAsync absorbs the cancellation.
    /// </summary>
    private void ScheduleAutoStop(int minutes)
    {
        _autoStopCancellation?.Cancel();
        _autoStopCancellation?.Dispose();
        _autoStopCancellation = null;

        if (minutes <= 0)
        {
            return;
        }

        _autoStopCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        _ = RunAutoStopAsync(minutes, _autoStopCancellation.Token);
    }

    private async Task RunAutoStopAsync(int minutes, CancellationToken cancellationToken)
    {
        try
        {
            // After ConfigureAwait(false) the code may resume off the UI thread, so StopAsync is
            // run through the dispatcher. Unwrap yields StopAsync's own task, so the await covers
            // the whole stop.
            await Task.Delay(TimeSpan.FromMinutes(minutes), cancellationToken).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(StopAsync).Task.Unwrap().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// With setBusy false (used by the refresh and wired start paths) there is no busy toggle and
    /// no summary, but failures still replace ResultMessage.
    /// </summary>
    private async Task RunDiagnosticsAsync(bool setBusy)
    {
        if (setBusy)
        {
            IsBusy = true;
            ResultMessage = L("DiagnosticsRunning");
        }

        try
        {
            var report = await _diagnosticsEngine.RunAsync(
                SelectedSource?.AdapterId,
                _lifetimeCancellation.Token);

            _lastDiagnostics = report;
            Replace(Findings, report.Findings);
            UpdateHealthScore();
            if (setBusy)
            {
                // For example, 2 errors and 1 warning are passed to the format as 2, 1; Info
                // findings are not counted.
                var errors = report.Findings.Count(finding => finding.Severity == DiagnosticSeverity.Error);
                var warnings = report.Findings.Count(finding => finding.Severity == DiagnosticSeverity.Warning);
                ResultMessage = Format("DiagnosticsCompleteFormat", errors, warnings);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ResultMessage = Format("DiagnosticsFailedFormat", exception.Message);
        }
        finally
        {
            if (setBusy)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// The token makes WaitForNextTickAsync throw OperationCanceledException, which ends the loop;
    /// DisposeAsync absorbs it. Any other failure is shown, and polling resumes on the next tick.
    /// </summary>
    private async Task PollAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));

        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            try
            {
                await RefreshDashboardAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                ResultMessage = Format("LiveRefreshPausedFormat", exception.Message);
            }
        }
    }

    /// <summary>
    /// WPA2 is always added first, so entry 0 exists for the fallback. The wanted value is captured
    /// before Clear. For example, a preferred WPA3 on hardware without WPA3 support falls back to
    /// WPA2.
    /// </summary>
    private void UpdateCapabilityChoices(
        HotspotCapabilities capabilities,
        HotspotAuthentication? preferred)
    {
        var current = preferred ?? SelectedAuthentication.Value;
        AuthenticationOptions.Clear();
        AuthenticationOptions.Add(new AuthenticationChoice("WPA2", HotspotAuthentication.Wpa2));

        if (capabilities.SupportsWpa3Transition)
        {
            AuthenticationOptions.Add(new AuthenticationChoice("WPA2/WPA3 transition", HotspotAuthentication.Wpa3Transition));
        }

        if (capabilities.SupportsWpa3)
        {
            AuthenticationOptions.Add(new AuthenticationChoice("WPA3", HotspotAuthentication.Wpa3));
        }

        SelectedAuthentication = AuthenticationOptions.FirstOrDefault(choice => choice.Value == current)
            ?? AuthenticationOptions[0];
    }

    /// <summary>
    /// Any exception from building the payload or rendering the image clears the image instead of
    /// escaping from a property setter.
    /// </summary>
    private void UpdateQr()
    {
        try
        {
            var configuration = CurrentConfiguration();
            QrImage = _qrImageService.Create(WiFiQrPayloadBuilder.Build(configuration));
        }
        catch
        {
            QrImage = null;
        }
    }

    /// <summary>
    /// The update is posted through the dispatcher, so the bound property changes on the UI thread
    /// whatever thread raises the event.
    /// </summary>
    private void OnRecoveryStatusChanged(object? sender, string message)
    {
        _ = Application.Current.Dispatcher.InvokeAsync(() => ResultMessage = message);
    }

    /// <summary>
    /// Rebuilds the localized option lists and re-renders cached text in the new language. Band and
    /// auto-stop selections are restored by value, and authentication by value through
    /// UpdateCapabilityChoices. First throws if no rebuilt entry has the saved value.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        _ = Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var selectedBand = SelectedBand.Value;
            var autoStopMinutes = SelectedAutoStop.Minutes;
            BandOptions.Clear();
            BandOptions.Add(new BandChoice(L("Automatic"), HotspotBand.Auto));
            BandOptions.Add(new BandChoice("2.4 GHz", HotspotBand.TwoPointFourGHz));
            BandOptions.Add(new BandChoice("5 GHz", HotspotBand.FiveGHz));
            SelectedBand = BandOptions.First(choice => choice.Value == selectedBand);

            Replace(AutoStopOptions, CreateAutoStopOptions());
            SelectedAutoStop = AutoStopOptions.First(choice => choice.Minutes == autoStopMinutes);

            if (_lastCapabilities is not null)
            {
                UpdateCapabilityChoices(_lastCapabilities, SelectedAuthentication.Value);
                CapabilitySummary = BuildCapabilitySummary(_lastCapabilities);
            }

            if (_lastStatus is not null)
            {
                StateDisplay = BuildStateDisplay(_lastStatus);
            }

            if (_smartRecommendation is not null)
            {
                SmartRecommendationText = BuildSmartRecommendation(_smartRecommendation);
            }

            UpdateHealthScore();
            DeviceSummary = BuildDeviceSummary(Devices.Count);
            // A running operation keeps its progress message; only an idle view resets to Ready.
            if (!IsBusy)
            {
                ResultMessage = L("Ready");
            }
            // Before initialization the traffic label still shows the placeholder, so it is
            // re-localized too.
            if (!_initialized)
            {
                TrafficAdapter = L("WaitingSourceAdapter");
            }
        });
    }

    /// <summary>
    /// Called from every gating setter, so buttons re-query their predicates after any state
    /// change.
    /// </summary>
    private void RaiseCommandState()
    {
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        DiagnosticsCommand.RaiseCanExecuteChanged();
        StartWiredRouterCommand.RaiseCanExecuteChanged();
        StopWiredRouterCommand.RaiseCanExecuteChanged();
        ToggleDeviceBlockCommand.RaiseCanExecuteChanged();
        ApplySmartRecommendationCommand.RaiseCanExecuteChanged();
        FixHotspotCommand.RaiseCanExecuteChanged();
        SaveAutomationCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// For example, 2.4 GHz and 5 GHz support without WPA3 gives "2.4 GHz · 5 GHz". No entries at
    /// all gives the localized NoRadioCapabilities text.
    /// </summary>
    private static string BuildCapabilitySummary(HotspotCapabilities capabilities)
    {
        var radios = new List<string>();
        if (capabilities.Supports2_4GHz)
        {
            radios.Add("2.4 GHz");
        }

        if (capabilities.Supports5GHz)
        {
            radios.Add("5 GHz");
        }

        if (capabilities.SupportsWpa3)
        {
            radios.Add("WPA3");
        }

        var radioText = radios.Count == 0 ? L("NoRadioCapabilities") : string.Join(" · ", radios);
        return Format("CapabilitySummaryFormat", capabilities.Overall, radioText, capabilities.MaximumClients);
    }

    /// <summary>
    /// Unavailable shows the message, or the status code when the message is null. Any state not
    /// listed falls back to the enum name.
    /// </summary>
    private static string BuildStateDisplay(HotspotStatusSnapshot status)
    {
        return status.State switch
        {
            HotspotState.On => Format("StateOnFormat", status.ClientCount, status.MaximumClientCount, status.SourceProfileName ?? L("SourceNotSelected")),
            HotspotState.Off => Format("StateOffFormat", status.SourceProfileName ?? L("SourceNotSelected")),
            HotspotState.Unavailable => Format("StateUnavailableFormat", status.Message ?? status.StatusCode),
            _ => status.State.ToString()
        };
    }

    private static string BuildDeviceSummary(int count)
    {
        return count switch
        {
            0 => L("NoDevices"),
            1 => L("OneDeviceConnected"),
            _ => Format("DevicesConnectedFormat", count)
        };
    }

    /// <summary>
    /// Needs both capabilities and diagnostics; status may still be null. During the first
    /// RefreshAllAsync the dashboard call returns here early, and the diagnostics run that follows
    /// produces the first score.
    /// </summary>
    private void UpdateHealthScore()
    {
        if (_lastCapabilities is null || _lastDiagnostics is null)
        {
            return;
        }

        var health = HotspotHealthEvaluator.Evaluate(_lastCapabilities, _lastDiagnostics, _lastStatus);
        HealthScoreText = $"{health.Score}/100";
        HealthSummary = LocalizeHealthGrade(health.Grade);
    }

    /// <summary>
    /// Wpa3Transition is shown as "WPA2/WPA3"; any other value uses its enum name in upper case, so
    /// Wpa2 becomes "WPA2". VPN recommendations name the VPN technology instead of the profile.
    /// </summary>
    private string BuildSmartRecommendation(SmartHotspotRecommendation recommendation)
    {
        var source = Sources.FirstOrDefault(item => item.AdapterId == recommendation.SourceAdapterId);
        var band = recommendation.Band switch
        {
            HotspotBand.TwoPointFourGHz => "2.4 GHz",
            HotspotBand.FiveGHz => "5 GHz",
            _ => L("Automatic")
        };
        var security = recommendation.Authentication == HotspotAuthentication.Wpa3Transition
            ? "WPA2/WPA3"
            : recommendation.Authentication.ToString().ToUpperInvariant();

        return recommendation.UsesVpn
            ? Format("SmartVpnRecommendationFormat", source?.VpnTechnology ?? "VPN", band, security)
            : Format("SmartRecommendationFormat", source?.ProfileName ?? L("SourceNotSelected"), band, security);
    }

    /// <summary>
    /// Maps grade strings to localized text. Any grade not listed, including an unexpected string,
    /// shows as needing attention.
    /// </summary>
    private static string LocalizeHealthGrade(string grade)
    {
        return grade switch
        {
            "Excellent" => L("HealthExcellent"),
            "Good" => L("HealthGood"),
            "Critical" => L("HealthCritical"),
            _ => L("HealthNeedsAttention")
        };
    }
    /// <summary>
    /// A value of 0 means no auto-stop; ScheduleAutoStop treats any value of 0 or less as no timer.
    /// </summary>
    private static ObservableCollection<AutoStopChoice> CreateAutoStopOptions()
    {
        return
        [
            new AutoStopChoice(L("Never"), 0),
            new AutoStopChoice(L("ThirtyMinutes"), 30),
            new AutoStopChoice(L("OneHour"), 60),
            new AutoStopChoice(L("TwoHours"), 120)
        ];
    }

    private static string L(string key) => LocalizationService.Instance[key];

    /// <summary>
    /// Uses the current culture, so numbers in messages follow the selected language.
    /// </summary>
    private static string Format(string key, params object[] arguments)
    {
        return string.Format(CultureInfo.CurrentCulture, L(key), arguments);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For example,
    /// 1,572,864 becomes 1536 and then 1.5, shown as "1.5 MB/s". Anything beyond GB/s stays in
    /// GB/s, so 2 TiB/s shows as "2048.0 GB/s".
    /// </summary>
    private static string FormatRate(double bytesPerSecond)
    {
        string[] units = ["B/s", "KB/s", "MB/s", "GB/s"];
        var index = 0;
        while (bytesPerSecond >= 1024 && index < units.Length - 1)
        {
            bytesPerSecond /= 1024;
            index++;
        }

        return $"{bytesPerSecond:0.0} {units[index]}";
    }

    /// <summary>
    /// The collection is cleared and refilled in place rather than replaced, so bindings to the
    /// same instance stay attached.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> values)
    {
        collection.Clear();
        foreach (var value in values)
        {
            collection.Add(value);
        }
    }
}
