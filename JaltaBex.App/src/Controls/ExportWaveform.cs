using System.Windows;
using System.Windows.Media;
using JaltaBex.Audio;

namespace JaltaBex.App.Controls;

/// <summary>
/// Onda de áudio reduzida para a exportação.
/// </summary>
public sealed class ExportWaveform : TimelineTrack
{
    public static readonly DependencyProperty PeaksProperty = DependencyProperty.Register(
        nameof(Peaks), typeof(float[]), typeof(ExportWaveform),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public float[]? Peaks
    {
        get => (float[]?)GetValue(PeaksProperty);
        set => SetValue(PeaksProperty, value);
    }

    public static readonly DependencyProperty BarBrushProperty = BrushProperty<ExportWaveform>(nameof(BarBrush));

    public Brush BarBrush
    {
        get => (Brush)GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    public static readonly DependencyProperty GapBrushProperty = BrushProperty<ExportWaveform>(nameof(GapBrush));

    public Brush GapBrush
    {
        get => (Brush)GetValue(GapBrushProperty);
        set => SetValue(GapBrushProperty, value);
    }

    public ExportWaveform()
    {
        SetResourceReference(BarBrushProperty, "ExportBarBrush");
        SetResourceReference(GapBrushProperty, "ExportGapBrush");
    }

    private const double Bar = 2;
    private const double Space = 1;

    protected override void RenderTrack(DrawingContext dc, double w, double h)
    {
        var peaks = Peaks;
        if (peaks is null || peaks.Length == 0 || w < Bar * 2) return;

        // Normaliza pelo maior pico da mídia, e não pelo da janela: o quanto o áudio de um trecho é
        // alto em relação aos outros é o que serve à conferência.
        var max = Math.Max(0.05f, peaks.Max());
        // Each bar takes Bar + Space = 3 units; a width of 300 gives 100 bars.
        var count = (int)(w / (Bar + Space));
        var center = h / 2;

        for (var i = 0; i < count; i++)
        {
            // Peaks are split evenly across the bars; with 1000 peaks and 100 bars, bar 5 covers
            // peaks 50 to 59.
            var fromPeak = i * peaks.Length / count;
            // With fewer peaks than bars, each bar still reads at least one peak, so neighbouring
            // bars repeat a value.
            var toPeak = Math.Max(fromPeak + 1, (i + 1) * peaks.Length / count);

            // Starts at Gap, below any real peak, so a bar whose range holds only gaps (no recorded
            // audio) stays below zero and is drawn as a gap.
            var peak = MediaPreviewService.Gap;
            for (var p = fromPeak; p < toPeak && p < peaks.Length; p++) peak = Math.Max(peak, peaks[p]);

            var x = i * (Bar + Space);
            if (peak < 0)
            {
                // Sem pico nenhum: aparece como vão na onda, para quem confere saber que ali falta o som.
                dc.DrawRectangle(GapBrush, null, new Rect(x, center - Bar / 2, Bar + Space, Bar));
                continue;
            }

            // The 3 units of margin keep bars off the edges, and a minimum half height of 1 keeps
            // silent stretches visible.
            var half = Math.Max(1, peak / max * (center - 3));
            dc.DrawRectangle(BarBrush, null, new Rect(x, center - half, Bar, half * 2));
        }
    }
}
