/*
 * Lays children out left to right and starts a new row when the next child would overflow the
 * width. MeasureOverride reports the widest row and the sum of the row heights. ArrangeOverride
 * replays the same wrap rule to place each child at its desired size.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;

public sealed class WrapPanel : Panel
{
    public WrapPanel()
    {
        ;
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        double lineX = 0;
        double lineHeight = 0;
        double y = 0;
        double maxLineWidth = 0;

        foreach (var child in Children)
        {
            // Each child is offered the whole available size, so its DesiredSize is its natural
            // size and is not reduced by the space left in the row.
            child.Measure(new Windows.Foundation.Size(availableSize.Width, availableSize.Height));
            var size = child.DesiredSize;

            // Wrap to next line.
            if (lineX > 0 && lineX + size.Width > availableSize.Width)
            {
                y += lineHeight;
                maxLineWidth = Math.Max(maxLineWidth, lineX);
                lineX = 0;
                lineHeight = 0;
            }

            // Because of the lineX > 0 guard, a child wider than the panel starts a row alone. For
            // example, at width 100, children 60×20, 50×30 and 30×10 give rows of 60 and 80, so
            // the measured size is 80×50.
            lineX += size.Width;
            lineHeight = Math.Max(lineHeight, size.Height);
        }

        // The last row is never closed inside the loop, so its width and height are added here.
        maxLineWidth = Math.Max(maxLineWidth, lineX);
        y += lineHeight;

        return new Windows.Foundation.Size(maxLineWidth, y);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        double x = 0;
        double y = 0;
        double lineHeight = 0;

        foreach (var child in Children)
        {
            var size = child.DesiredSize;

            // This repeats the measure rule against finalSize.Width, so rows break where measuring
            // predicted only when the two widths agree.
            if (x > 0 && x + size.Width > finalSize.Width)
            {
                y += lineHeight;
                x = 0;
                lineHeight = 0;
            }

            child.Arrange(new Windows.Foundation.Rect(x, y, size.Width, size.Height));
            x += size.Width;
            lineHeight = Math.Max(lineHeight, size.Height);
        }

        return finalSize;
    }
}
