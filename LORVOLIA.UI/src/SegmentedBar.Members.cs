using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// Members of <see cref="SegmentedBar"/> that its other part uses and no part held: the bars are
/// laid out on load and on each layout property change, and lit up to the peak level, green, then
/// yellow above the second threshold and red above the third.
/// </summary>
public sealed partial class SegmentedBar
{
    private void OnLoaded(object sender, RoutedEventArgs e) => Rebuild();

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SegmentedBar)d).Paint();

    private static void OnAnyLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SegmentedBar)d).Rebuild();

    private void Rebuild()
    {
        var count = Math.Max(1, (int)GetValue(SegmentCount));
        var horizontal = (Microsoft.UI.Xaml.Controls.Orientation)GetValue(Orientation) == Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        _bars = new Border[count];
        for (var i = 0; i < count; i++)
        {
            var bar = new Border { Margin = new Thickness(1), BorderBrush = BrushBorder, BorderThickness = new Thickness(0.5) };
            if (horizontal)
            {
                _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(bar, i);
            }
            else
            {
                // Vertical bars fill from the bottom up.
                _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(bar, count - 1 - i);
            }

            _bars[i] = bar;
            _root.Children.Add(bar);
        }

        _barCount = count;
        Paint();
    }

    private void Paint()
    {
        var level = Math.Clamp((double)GetValue(Value), 0.0, 1.0);
        var lit = (int)Math.Round(level * _bars.Length);
        var activeOnly = (bool)GetValue(IsAnimated);
        var overrideBrush = (Brush?)GetValue(Foreground);
        for (var i = 0; i < _bars.Length; i++)
        {
            var position = (i + 1) / (double)_bars.Length;
            var brush = overrideBrush ?? (position > (double)GetValue(ActiveOpacity) ? BrushLevel3
                : position > (double)GetValue(DimmedOpacity) ? BrushLevel2 : BrushLevel1);
            _bars[i].Background = i < lit || !activeOnly ? brush : BrushInactive;
            _bars[i].Opacity = i < lit || activeOnly ? 1.0 : 0.25;
        }
    }
}
