/*
 * A WinUI user control that declares its settings as dependency properties and refreshes through a
 * shared handler. That handler runs when the control loads, when the light or dark theme changes,
 * and when Peaks, BarCount or BarColor change, while IsSilent goes to a separate handler.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.UI;

namespace LORVOLIA.UI.Controls;

public sealed partial class ThemedPanel : UserControl
{
    public ThemedPanel()
    {
        InitializeComponent();
        // Subscribing to both events means the refresh runs once the control is in the tree and
        // again after each theme switch.
        Loaded += OnStateChanged;
        ActualThemeChanged += OnStateChanged;
    }

    #region Dependency Properties

    /// <summary>
    /// The registered name "Peaks", not the field name, is what XAML and bindings use, and the
    /// default 0L has to be a long to match typeof(long).
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Peaks",
            typeof(long), typeof(ThemedPanel),
            new PropertyMetadata(0L, OnStateChanged));

    public static readonly DependencyProperty IndexProperty =
        DependencyProperty.Register("BarCount",
            typeof(int), typeof(ThemedPanel),
            new PropertyMetadata(1, OnStateChanged));

    /// <summary>
    /// IsSilent changes are routed to OnFlagChanged instead of the shared OnStateChanged refresh.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsSilent",
            typeof(bool), typeof(ThemedPanel),
            new PropertyMetadata(false, OnFlagChanged));

    /// <summary>
    /// This property has no change callback, so setting GateReason does not trigger a refresh.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("GateReason",
            typeof(string), typeof(ThemedPanel),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HighlightBrushProperty =
        DependencyProperty.Register("BarColor",
            typeof(Brush), typeof(ThemedPanel),
            new PropertyMetadata(null, OnStateChanged));

    #endregion

    #region Bar Pool

    private EventHandler<long> _valueChanged;
    private readonly List<long> _peakValues = new();
    private readonly List<TextBlock> _barPool = new();
    private readonly List<TextBlock> _channelContainers = new();

    #endregion

    #region Waveform Processing

    /// <summary>
    /// An alpha of 40 out of 255 gives mid-grey at about 16% opacity, and because the field is
    /// static, every panel shares this one brush.
    /// </summary>
    private static readonly Brush _gridBrush = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));

    #endregion
}
