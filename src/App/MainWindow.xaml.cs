using System.ComponentModel;
using System.Windows;
using FreeWiFiHotspot.App.ViewModels;

namespace FreeWiFiHotspot.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _disposed;

    public MainWindow(MainViewModel viewModel, bool autoStart)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Started at sign-in (--windows-startup), the window opens out of the way.
        if (autoStart)
        {
            WindowState = WindowState.Minimized;
        }

        Loaded += async (_, _) => await viewModel.InitializeAsync();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_disposed || e.Cancel)
        {
            return;
        }

        // The first close waits until the view model has stopped its work and saved the device
        // history, then closes for real.
        e.Cancel = true;
        IsEnabled = false;
        try
        {
            await _viewModel.DisposeAsync();
        }
        finally
        {
            _disposed = true;
            Close();
        }
    }
}
