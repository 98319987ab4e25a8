/*
 * Draws a media waveform from an array of peak values, one bar per 3 pixels. Each bar takes the
 * largest peak it covers, and bars left of Position use the played brush. An optional highlight
 * span, given as fractions of the width, is painted behind the bars. A mouse press captures the
 * mouse, and dragging rewrites Position through Seek; that value flows back to any binding because
 * Position binds two-way by default. The constructor ties the three brushes to theme resources.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JaltaBex.App.Controls;

/// <summary>
/// Forma de onda da mídia. Pico máximo por barra, para que picos curtos não sumam ao reamostrar;
/// a parte já tocada aparece em outra cor. Clicar e arrastar sobre ela posiciona.
/// Os pincéis vêm de recursos dinâmicos do tema.
/// </summary>
public class WaveformControl : FrameworkElement
{
    public static readonly DependencyProperty PeaksProperty =
        DependencyProperty.Register(nameof(Peaks), typeof(float[]), typeof(WaveformControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Holds a fraction from 0 to 1. OnRender clamps it before use, and Seek only ever writes
    /// values already clamped to that range.
    /// </summary>
    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register(nameof(Position), typeof(double), typeof(WaveformControl),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The default of -1 for both ends means no highlight, because OnRender only draws one when
    /// HighlightStart is at least 0 and HighlightEnd is greater than it.
    /// </summary>
    public static readonly DependencyProperty HighlightStartProperty =
        DependencyProperty.Register(nameof(HighlightStart), typeof(double), typeof(WaveformControl),
            new FrameworkPropertyMetadata(-1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HighlightEndProperty =
        DependencyProperty.Register(nameof(HighlightEnd), typeof(double), typeof(WaveformControl),
            new FrameworkPropertyMetadata(-1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BarBrushProperty =
        DependencyProperty.Register(nameof(BarBrush), typeof(Brush), typeof(WaveformControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PlayedBrushProperty =
        DependencyProperty.Register(nameof(PlayedBrush), typeof(Brush), typeof(WaveformControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HighlightBrushProperty =
        DependencyProperty.Register(nameof(HighlightBrush), typeof(Brush), typeof(WaveformControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public float[]? Peaks { get => (float[]?)GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }

    /// <summary>Posição de 0 a 1.</summary>
    public double Position { get => (double)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }

    public double HighlightStart { get => (double)GetValue(HighlightStartProperty); set => SetValue(HighlightStartProperty, value); }
    public double HighlightEnd { get => (double)GetValue(HighlightEndProperty); set => SetValue(HighlightEndProperty, value); }

    public Brush? BarBrush { get => (Brush?)GetValue(BarBrushProperty); set => SetValue(BarBrushProperty, value); }
    public Brush? PlayedBrush { get => (Brush?)GetValue(PlayedBrushProperty); set => SetValue(PlayedBrushProperty, value); }
    public Brush? HighlightBrush { get => (Brush?)GetValue(HighlightBrushProperty); set => SetValue(HighlightBrushProperty, value); }

    public WaveformControl()
    {
        Cursor = Cursors.Hand;
        Focusable = false;

        // Recursos dinâmicos: os pincéis acompanham o tema atual.
        SetResourceReference(BarBrushProperty, "WaveformBarBrush");
        SetResourceReference(PlayedBrushProperty, "WaveformPlayedBrush");
        SetResourceReference(HighlightBrushProperty, "WaveformHighlightBrush");
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // necessário para que toda a área receba o mouse, e não só as barras
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        if (HighlightStart >= 0 && HighlightEnd > HighlightStart)
        {
            // The width is kept at 2 pixels or more so a tiny span stays visible. For example, 0.5
            // to 0.5001 on 400 pixels gives 0.04 pixels, which is raised to 2.
            dc.DrawRoundedRectangle(HighlightBrush, null,
                new Rect(HighlightStart * w, 0, Math.Max(2, (HighlightEnd - HighlightStart) * w), h), 3, 3);
        }

        var peaks = Peaks;
        // Below 4 pixels of width the bars are skipped, but any highlight has already been drawn.
        if (peaks == null || peaks.Length == 0 || w < 4)
        {
            return;
        }

        const double barW = 2, gap = 1;
        // Each bar uses 2 pixels plus a 1 pixel gap, so a width of 300 pixels gives 100 bars.
        var n = (int)(w / (barW + gap));
        var playedX = Math.Clamp(Position, 0, 1) * w;

        for (var i = 0; i < n; i++)
        {
            // Integer math maps bar i to peak indices from to to, exclusive. With 1000 peaks and
            // 100 bars, bar 3 covers 30 to 39. With 50 peaks and 100 bars, bar 3 gets from 1 and
            // to 2, so a bar never reads an empty range.
            var from = peaks.Length * i / n;
            var to = Math.Max(from + 1, peaks.Length * (i + 1) / n);
            var peak = 0f;
            for (var j = from; j < to && j < peaks.Length; j++)
            {
                peak = Math.Max(peak, peaks[j]);
            }
            var x = i * (barW + gap);
            // The square root lifts quiet parts, so a peak of 0.25 fills half of h minus 4. The 2
            // pixel floor keeps silent bars visible.
            var barH = Math.Max(2, Math.Sqrt(peak) * (h - 4));
            // A bar counts as played when its left edge lies before the playhead x.
            dc.DrawRectangle(x < playedX ? PlayedBrush : BarBrush, null, new Rect(x, (h - barH) / 2, barW, barH));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Capturing keeps move events coming even when the pointer leaves the control, until the
        // button is released.
        CaptureMouse();
        Seek(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured)
        {
            Seek(e.GetPosition(this).X);
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Seek(double x)
    {
        if (ActualWidth > 0)
        {
            // Dragging past either edge gives 0 or 1. The width check avoids dividing by zero
            // before layout has run.
            Position = Math.Clamp(x / ActualWidth, 0, 1);
        }
    }
}
