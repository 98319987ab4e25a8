/*
 * Draws a pill-shaped track across the whole element and, over it, one small rounded rectangle for
 * each range. All three properties are registered with AffectsRender, so assigning a new value
 * redraws the bar.
 */
using System.Windows;
using System.Windows.Media;

namespace JaltaBex.App.Controls;

/// <summary>Barra horizontal com faixas destacadas (por exemplo, as ocorrências de um termo sobre um vídeo).</summary>
public class RangeBar : FrameworkElement
{
    /// <summary>
    /// Start and End are fractions of the bar width, from 0 to 1; values outside that span are
    /// clamped when drawn.
    /// </summary>
    public static readonly DependencyProperty RangesProperty =
        DependencyProperty.Register(nameof(Ranges), typeof(IReadOnlyList<(double Start, double End)>),
            typeof(RangeBar), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<(double Start, double End)>? Ranges
    {
        get => (IReadOnlyList<(double, double)>?)GetValue(RangesProperty);
        set => SetValue(RangesProperty, value);
    }

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(RangeBar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(RangeBar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Track
    {
        get => (Brush)GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public RangeBar()
    {
        SetResourceReference(FillProperty, "AccentBrush");
        SetResourceReference(TrackProperty, "TrackBrush");
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // A corner radius of half the height rounds the track's ends into a pill.
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), h / 2, h / 2);
        if (Ranges is null) { return; }
        foreach (var (start, end) in Ranges)
        {
            // Both ends are clamped, which keeps segments inside the bar, and the width is at
            // least 1 so empty or inverted ranges still show. Example: w = 200, Start 0.25, End
            // 0.30 gives x = 50 and width 10; Start = End = 0.4 gives width 1 at x = 80.
            double x = Math.Clamp(start, 0, 1) * w;
            double width = Math.Max(1, (Math.Clamp(end, 0, 1) - Math.Clamp(start, 0, 1)) * w);
            dc.DrawRoundedRectangle(Fill, null, new Rect(x, 0, width, h), 2, 2);
        }
    }
}
