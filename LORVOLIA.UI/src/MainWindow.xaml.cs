using System;
using System.Threading.Tasks;
using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.UpdateCheck;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Image = Microsoft.UI.Xaml.Controls.Image;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

/// <summary>
/// Ventana principal con NavigationView.
/// </summary>
public sealed partial class MainWindow : Window
{
    private ErrorTextFormatter _rigService;
    private RadioControlViewModel _radioService;

    public MainWindow()
    {
        InitializeComponent();
        var config = AppServices.GetServiceProvider().GetRequiredService<LorvoLiaClientConfiguration>();
        ApplyTheme(config.Theme);

        Title = "LORVOLIA Ultimate " + VersionInfo.GetAppVersion() + "  -  CAT to OM Bridge";
        HookChromeButtons();

        // ── Window size ─────────────────────────────────────────
        ResizeWindow(1280, 760);
        SetTitleBarIcon();

        // ── Default page ────────────────────────────────────────
        NavView.SelectedItem = _navInicio;
        NavigateToTag(typeof(RadioSettingsPage));

        SetupStatusIndicators();
        // Not awaited, so the constructor returns and the window shows while the connection work
        // goes on.
        _ = AutoConnectAsync(config);
        SetupSystemTray();

        // ── Closed handler ──────────────────────────────────────
        Closed += OnWindowClosed;
    }

    // ── Sun Control click ──────────────────────────────────────────
    /// <summary>
    /// Opens the KC2G space weather page in the default browser.
    /// </summary>
    private async void SunControl_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var url = "https://www.kc2g.com/";
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }
        catch { }
    }

    /// <summary>
    /// Loads the top-bar image from its embedded resource bytes.
    /// </summary>
    private async Task LoadLicenseFlagAsync()
    {
        _licenseCountryIcon.Source = await ByteArrayToBitmapImageAsync(LicenseFlags.GetFlagBytes());
    }

    private static async Task<BitmapImage> ByteArrayToBitmapImageAsync(byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detach before the writer is disposed, or disposing it would also close the stream
            // the image still has to read.
            writer.DetachStream();
        }
        // Writing leaves the position at the end, and SetSourceAsync reads from the current
        // position, so it is rewound to the start first.
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }

    /// <summary>
    /// Reconnects to the last server and radio group at startup,
    /// unless the connections were already restored from persisted state.
    /// </summary>
    private static async Task AutoConnectAsync(LorvoLiaClientConfiguration config)
    {
        var app = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ErrorTextFormatter>(AppServices.GetServiceProvider());
        // Only enforce server & radio group settings if NOT already restored from persisted state
        bool restored = ApplyPersistedState(app, config);
        
        // ── Server: reconnect to the last server ──
        if (config.AutoConnectLastServer && !restored)
            await app.ConnectToLastServerAsync();

        // ── Radio group: restore the last-used radio group ──
        if (config.AutoConnectLastRadioGroup && !restored)
        {
            var radioService = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<RadioControlViewModel>(AppServices.GetServiceProvider());
            await radioService.RestoreLastRadioGroupAsync();
        }
    }

    /// <summary>
    /// Waits for the startup update check, then shows available updates
    /// and any system messages that have not been seen yet.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // A null task means no update check was started, so nothing is shown.
            if (AppServices.UpdateCheckTask == null) return;

            var checker = await AppServices.UpdateCheckTask;
            if (checker == null) return;

            // Show update notification if an app update is available
            if (checker.HasUpdates() && !string.IsNullOrWhiteSpace(checker.DisplayMessage))
            {
                // UI objects are built on the window's dispatcher thread, so the panel is created
                // through TryEnqueue.
                DispatcherQueue.TryEnqueue(() =>
                {
                    var updatePanel = new UpdatePanel(checker.AllUpdates);
                    updatePanel.ShowInContent(Content);
                });
            }

            if (checker.GetSystemMessages().Count > 0)
            {
                var seenIds = AppPaths.LoadSeenMessageIds();
                // Only messages whose ID is not in the stored seen set are shown. An empty result
                // shows no dialog.
                var newMessages = checker.GetSystemMessages().FindAll(m => !seenIds.Contains(m.ID));
                if (newMessages.Count > 0)
                {
                    DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            // The dialog is given the window's XamlRoot so it knows where to
                            // appear. A failure to show it is swallowed, so it never reaches the
                            // dispatcher.
                            await DialogGate.ShowAsync(new SystemMessageDialog(newMessages) { XamlRoot = Content.XamlRoot });
                        }
                        catch { }
                    });
                }
            }
        }
        catch { }
    }
}
