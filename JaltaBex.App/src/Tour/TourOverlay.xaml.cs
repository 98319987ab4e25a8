using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JaltaBex.App.Tour;

/// <summary>
/// Camada de turnê: escurece a janela inteira, recorta um buraco sobre o elemento marcado para a etapa e
/// posiciona, na folga ao lado, um balão com título, texto e navegação.
/// </summary>
public partial class TourOverlay : UserControl
{
    const double Gap = 14;
    const double Pad = 6;

    Rect? _target;
    string? _placement;

    public event EventHandler? NextRequested;
    public event EventHandler? PreviousRequested;
    public event EventHandler? CloseRequested;

    public bool NoAutoChecked => NoAuto.IsChecked == true;

    public TourOverlay()
    {
        InitializeComponent();
        // Any resize recomputes the hole and the balloon position; the mask has no size of its
        // own, so without this it would stop covering the window.
        SizeChanged += (_, _) => Layout();
    }

    /// <summary>Mostra a etapa: recorta o destaque sobre <paramref name="target"/> (na janela) e ancora o balão
    /// ao lado indicado. Sem destino, o balão é centralizado e a tela fica escurecida por inteiro.</summary>
    public void ShowStep(int index, int count, string title, string text, Rect? target, string placement)
    {
        TitleText.Text = title;
        BodyText.Text = text;
        CounterText.Text = $"{index + 1} de {count}";
        PrevButton.Visibility = index > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Content = index == count - 1 ? "Concluir" : "Próximo ›";
        SkipButton.Visibility = index == count - 1 ? Visibility.Collapsed : Visibility.Visible;

        _target = target;
        _placement = placement;
        Visibility = Visibility.Visible;
        Layout();
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>Atualiza só o destaque (a tela rolou): o balão fica onde está e acompanha a mudança.</summary>
    public void MoveTarget(Rect? target)
    {
        // Rect is a struct, so == compares by value; an unchanged scroll position does not redo
        // the layout.
        if (target == _target) return;
        _target = target;
        Layout();
    }

    public void Hide()
    {
        Visibility = Visibility.Collapsed;
        _target = null;
    }

    void Layout()
    {
        // Layout can run before the first measure pass, or while the overlay is collapsed; it
        // waits until there is a real width.
        if (Visibility != Visibility.Visible || ActualWidth <= 0) return;

        var full = new Rect(0, 0, ActualWidth, ActualHeight);
        // The width is fixed by the XAML (360), so only the height depends on the text; measuring
        // with infinite height gives the full wrapped height.
        Balloon.Measure(new Size(Balloon.Width, double.PositiveInfinity));
        var size = Balloon.DesiredSize;

        // A null or empty target dims the whole window with no cutout, and the balloon is centred.
        if (_target is not { IsEmpty: false } target)
        {
            Mask.Data = new RectangleGeometry(full);
            Highlight.Visibility = Visibility.Collapsed;
            Place((full.Width - size.Width) / 2, (full.Height - size.Height) / 2);
            return;
        }

        // The hole grows by Pad (6) on every side and is clipped to the window. A 100x30 control
        // at (50,40) gives the hole (44,34,112,42).
        var hole = Rect.Intersect(new Rect(target.X - Pad, target.Y - Pad, target.Width + 2 * Pad, target.Height + 2 * Pad), full);
        // If the target lies entirely off-screen, a zero-size hole in the centre keeps the
        // geometry valid and still covers everything.
        if (hole.IsEmpty) hole = new Rect(full.Width / 2, full.Height / 2, 0, 0);

        Mask.Data = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(full),
            new RectangleGeometry(hole, 8, 8));
        Highlight.Visibility = Visibility.Visible;
        Highlight.Width = hole.Width; Highlight.Height = hole.Height;
        Canvas.SetLeft(Highlight, hole.X); Canvas.SetTop(Highlight, hole.Y);

        // Each space already subtracts Gap (14), so a side is chosen only if the balloon fits with
        // the gap in front of it.
        double spaceBelow = full.Bottom - hole.Bottom - Gap;
        double spaceAbove = hole.Top - Gap;
        double spaceRight = full.Right - hole.Right - Gap;
        double spaceLeft = hole.Left - Gap;

        // Preferido primeiro; se não couber ali, tenta os lados opostos e enfim os outros dois.
        foreach (var side in _placement switch
        {
            "acima" => new[] { "acima", "abaixo", "direita", "esquerda" },
            "direita" => new[] { "direita", "esquerda", "abaixo", "acima" },
            "esquerda" => new[] { "esquerda", "direita", "abaixo", "acima" },
            _ => new[] { "abaixo", "acima", "direita", "esquerda" },
        })
        {
            // A side that does not fit falls through the switch without a match, and the loop
            // tries the next side in the order.
            switch (side)
            {
                case "abaixo" when spaceBelow >= size.Height:
                    Place(CenterX(hole, size, full), hole.Bottom + Gap); return;
                case "acima" when spaceAbove >= size.Height:
                    Place(CenterX(hole, size, full), hole.Top - Gap - size.Height); return;
                case "direita" when spaceRight >= size.Width:
                    Place(hole.Right + Gap, CenterY(hole, size, full)); return;
                case "esquerda" when spaceLeft >= size.Width:
                    Place(hole.Left - Gap - size.Width, CenterY(hole, size, full)); return;
            }
        }

        // Nenhum lado cabe (alvo enorme, janela mínima): ancora no canto inferior e segue — o buraco continua
        // marcando o elemento, e o texto pode ficar parcialmente fora até a janela ser maior.
        Place(full.Right - size.Width - 24, full.Bottom - size.Height - 24);
    }

    /// <summary>
    /// This keeps a 12-pixel margin from the edges. When the balloon is wider than the window, the
    /// Max makes the upper bound 12, so Clamp does not throw because min is greater than max.
    /// </summary>
    static double CenterX(Rect hole, Size size, Rect full) =>
        Math.Clamp(hole.X + hole.Width / 2 - size.Width / 2, 12, Math.Max(12, full.Width - size.Width - 12));

    static double CenterY(Rect hole, Size size, Rect full) =>
        Math.Clamp(hole.Y + hole.Height / 2 - size.Height / 2, 12, Math.Max(12, full.Height - size.Height - 12));

    void Place(double x, double y)
    {
        // This is a final floor of 8 pixels so the balloon's top or left edge never goes negative,
        // for example in the fallback anchor on a small window.
        Canvas.SetLeft(Balloon, Math.Max(8, x));
        Canvas.SetTop(Balloon, Math.Max(8, y));
        Mask.Width = ActualWidth; Mask.Height = ActualHeight; // tudo que não é o buraco fica coberto
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Enter and Space move to the next step even when a button in the balloon has focus,
            // because e.Handled stops them from reaching that button.
            case Key.Right or Key.Enter or Key.Space or Key.PageDown:
                NextRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; break;
            case Key.Left or Key.PageUp:
                PreviousRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; break;
            case Key.Escape:
                CloseRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; break;
        }
        base.OnKeyDown(e);
    }

    void Next_Click(object sender, RoutedEventArgs e) => NextRequested?.Invoke(this, EventArgs.Empty);
    void Prev_Click(object sender, RoutedEventArgs e) => PreviousRequested?.Invoke(this, EventArgs.Empty);
    void Skip_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
