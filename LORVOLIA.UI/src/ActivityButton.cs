/*
 * Button subclass that declares four dependency properties. Changes to the brush and active-state
 * properties both go through one shared static change callback. The opacity and overlay properties
 * only hold values with their defaults.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NLog;

public sealed partial class ActivityButton : Button
{
    public ActivityButton()
    {
        InitializeComponent();
    }

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The registered name comes from a ResourceStrings lookup rather than a literal, so any XAML
    /// binding must match that looked-up string. The default brush is null.
    /// </summary>
    public static readonly DependencyProperty BackgroundBrushProperty = DependencyProperty.Register(
        ResourceStrings.Get(1061375094),
        typeof(Brush),
        typeof(ActivityButton),
        new PropertyMetadata(null, new PropertyChangedCallback(OnVisualPropertyChanged)));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        ResourceStrings.Get(1061375043),
        typeof(bool),
        typeof(ActivityButton),
        new PropertyMetadata(false, new PropertyChangedCallback(OnVisualPropertyChanged)));

    /// <summary>
    /// Defaults to 0.22. It has no change callback, so setting it does not run
    /// OnVisualPropertyChanged.
    /// </summary>
    public static readonly DependencyProperty DisabledOpacityProperty = DependencyProperty.Register(
        ResourceStrings.Get(1061375064),
        typeof(double),
        typeof(ActivityButton),
        new PropertyMetadata(0.22));

    public static readonly DependencyProperty OverlayVisibilityProperty = DependencyProperty.Register(
        ResourceStrings.Get(1061375159),
        typeof(Visibility),
        typeof(ActivityButton),
        new PropertyMetadata(Visibility.Collapsed));
}
