/*
 * A user control whose content is a single grid, with an array of Border segments and the count
 * they were built for. Its dependency properties are registered under names that mostly differ
 * from their field names. They hold a level (PeakLevel), a segment count, an orientation, two
 * thresholds, a flag and a brush. A level change goes to OnValueChanged and every other change
 * goes to OnAnyLayoutPropertyChanged. The constructor hooks OnLoaded, and five static, fully
 * opaque brushes form a palette shared by all instances.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NLog;
using System;

public sealed partial class SegmentedBar : UserControl
{
    /// <summary>
    /// Created once and set as Content in the constructor.
    /// </summary>
    private readonly Grid _root = new Grid();
    private Border[] _bars = Array.Empty<Border>();
    /// <summary>
    /// Starts at -1, which differs from the SegmentCount default of 24.
    /// </summary>
    private int _barCount = -1;

    public SegmentedBar()
    {
        Content   = _root;
        // Keeps the control out of keyboard tab navigation.
        IsTabStop = false;
        Loaded   += OnLoaded;
    }

    #region Private state
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    // Palette
    private static readonly Brush BrushLevel1 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2F, 0xE0, 0x6B));
    private static readonly Brush BrushLevel2 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF2, 0xC2, 0x30));
    private static readonly Brush BrushLevel3 = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF0, 0x45, 0x3A));
    private static readonly Brush BrushInactive = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x1B, 0x27, 0x33));
    private static readonly Brush BrushBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x35, 0xD6, 0xF0));

    // Dependency properties
    public static readonly DependencyProperty Value =
        DependencyProperty.Register("PeakLevel", typeof(double), typeof(SegmentedBar),
            new PropertyMetadata(0.0, OnValueChanged));

    /// <summary>
    /// Registered as BarCount with a default of 24.
    /// </summary>
    public static readonly DependencyProperty SegmentCount =
        DependencyProperty.Register("BarCount", typeof(int), typeof(SegmentedBar),
            new PropertyMetadata(24, OnAnyLayoutPropertyChanged));

    public static readonly DependencyProperty Orientation =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(SegmentedBar),
            new PropertyMetadata(Microsoft.UI.Xaml.Controls.Orientation.Horizontal, OnAnyLayoutPropertyChanged));

    /// <summary>
    /// Registered as LevelThreshold2 with default 0.6, below the 0.85 default of the next property.
    /// </summary>
    public static readonly DependencyProperty DimmedOpacity =
        DependencyProperty.Register("LevelThreshold2", typeof(double), typeof(SegmentedBar),
            new PropertyMetadata(0.6, OnAnyLayoutPropertyChanged));

    public static readonly DependencyProperty ActiveOpacity =
        DependencyProperty.Register("LevelThreshold3", typeof(double), typeof(SegmentedBar),
            new PropertyMetadata(0.85, OnAnyLayoutPropertyChanged));

    public static readonly DependencyProperty IsAnimated =
        DependencyProperty.Register("ShowActiveBarsOnly", typeof(bool), typeof(SegmentedBar),
            new PropertyMetadata(true, OnAnyLayoutPropertyChanged));

    /// <summary>
    /// The new modifier hides the inherited Foreground field; this one is registered as
    /// MapModeOverride and defaults to null.
    /// </summary>
    public new static readonly DependencyProperty Foreground =
        DependencyProperty.Register("MapModeOverride", typeof(Brush), typeof(SegmentedBar),
            new PropertyMetadata(null, OnAnyLayoutPropertyChanged));
    #endregion
}
