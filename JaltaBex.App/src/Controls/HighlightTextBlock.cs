/*
 * Renders a string that carries search-hit markers as a TextBlock, showing the marked stretches in
 * the highlight brush and semi-bold. A change to either MarkedText or HighlightBrush rebuilds all
 * inlines from scratch, so the runs always carry the brush that is current at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JaltaBex.Data;

namespace JaltaBex.App.Controls;

public class HighlightTextBlock : TextBlock
{
    public static readonly DependencyProperty MarkedTextProperty =
        DependencyProperty.Register(nameof(MarkedText), typeof(string), typeof(HighlightTextBlock),
            new PropertyMetadata(null, (d, _) => ((HighlightTextBlock)d).Rebuild()));

    public string? MarkedText
    {
        get => (string?)GetValue(MarkedTextProperty);
        set => SetValue(MarkedTextProperty, value);
    }

    public static readonly DependencyProperty HighlightBrushProperty =
        DependencyProperty.Register(nameof(HighlightBrush), typeof(Brush), typeof(HighlightTextBlock),
            new PropertyMetadata(null, (d, _) => ((HighlightTextBlock)d).Rebuild()));

    public Brush HighlightBrush
    {
        get => (Brush)GetValue(HighlightBrushProperty);
        set => SetValue(HighlightBrushProperty, value);
    }

    public HighlightTextBlock()
    {
        SetResourceReference(HighlightBrushProperty, "AccentBrush");
    }

    private void Rebuild()
    {
        // Clearing first means a null or empty text leaves the block with no content at all.
        Inlines.Clear();
        var text = MarkedText;
        if (string.IsNullOrEmpty(text)) return;

        // Parts alternate between plain and marked, because any marker flips the flag and the
        // split does not tell start from end. For "a", marker, "b", marker, "c", only "b" is
        // highlighted.
        var marked = false;
        foreach (var part in text.Split(TranscriptSearchService.MarkStart, TranscriptSearchService.MarkEnd))
        {
            // An empty part, as when the text opens with a marker, adds no run but still flips the
            // flag, which keeps the later parts in step.
            if (part.Length > 0)
            {
                var run = new Run(part);
                if (marked)
                {
                    run.Foreground = HighlightBrush;
                    run.FontWeight = FontWeights.SemiBold;
                }
                Inlines.Add(run);
            }
            marked = !marked;
        }
    }
}
