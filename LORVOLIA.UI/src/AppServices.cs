/*
 * Starts the desktop app in one primary process per launch chain: the constructor sets up native
 * messages and process identity, parses the activation request, and forwards it to the running
 * primary when TryBecomePrimary fails. Only the primary keeps the request, loads XAML and starts
 * the runtime. OnLaunched then creates, activates and attaches the main window. Any startup
 * failure is reported through NativeMessages and exits with code 1.
 */
using LORVOLIA.Contracts.Activation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

/// <summary>
/// The desktop UI app.
/// </summary>
public sealed partial class AppServices : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    static ServiceProvider? Services;
    static MainWindow? MainAppWindow;
    static string? LorvoLiaVersion;
    static Task<UpdateChecker?>? AlwaysOnUpdateCheckTask;
    static LORVOLIA.Contracts.Activation.LorvoLiaActivationRequest? DeferredActivation;

    public AppServices()
    {
        NativeMessages.Initial();
        // Subscribed before any other startup step so later XAML exceptions reach
        // OnUnhandledException.
        UnhandledException += OnUnhandledException;

        try
        {
            ConfigureProcessIdentity();
        }
        catch (Exception ex)
        {
            NativeMessages.UiError(ex, "Failed to configure LORVOLIA process identity");
            Environment.Exit(1);
            return;
        }

        // Parse the activation request before XAML initializes. A second invocation
        // forwards its request to the primary instance and exits.
        var activation = ParseActivationRequest();
        if (!LorvoLiaInstanceHandoff.TryBecomePrimary())
        {
            // The secondary exits with code 0 after forwarding, so it never initializes XAML or
            // opens a window.
            ForwardAsSecondInstance(activation);
            Environment.Exit(0);
            return;
        }
        PendingActivation = activation;

        try
        {
            InitializeComponent();
            StartRuntime();
        }
        catch (Exception ex)
        {
            NativeMessages.UiError(ex, "Failed to initialize LORVOLIA UI runtime");
            Environment.Exit(1);
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        try
        {
            SetMainWindow(new MainWindow());
            GetMainWindow().Activate();
            // Runs only after the window exists and is activated.
            LorvoLiaInstanceHandoff.AttachWindow(GetMainWindow());
        }
        catch (Exception ex)
        {
            NativeMessages.UiError(ex, "Failed to launch LORVOLIA UI");
            Environment.Exit(1);
        }
    }
}
