using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JaltaBex.App.Tour;

/// <summary>
/// Padrão interno da turnê: a instrução mora na própria tela e aparece sob demanda.
/// Marca-se o elemento a explicar com <c>tour:Tour.Id</c>.
/// </summary>
public static class Tour
{
    public static readonly DependencyProperty IdProperty = DependencyProperty.RegisterAttached(
        "Id", typeof(string), typeof(Tour), new PropertyMetadata(null));

    public static string? GetId(DependencyObject d) => (string?)d.GetValue(IdProperty);
    public static void SetId(DependencyObject d, string? value) => d.SetValue(IdProperty, value);

    /// <summary>Pede a turnê da página atual (F1).</summary>
    public static readonly RoutedUICommand Start = new("Tour desta tela", "TourStart", typeof(Tour),
        new InputGestureCollection { new KeyGesture(Key.F1) });

    /// <summary>Tour do menu.</summary>
    public static readonly RoutedUICommand Welcome = new("Tour do menu", "TourWelcome", typeof(Tour));

    /// <summary>O elemento que <paramref name="root"/> exibe com este <c>Id</c>. Prefere o que o usuário está
    /// vendo a uma cópia escondida.</summary>
    public static FrameworkElement? Find(DependencyObject root, string id)
    {
        // This is the first match that is hidden or has zero size. It is kept only as a fallback
        // if there is no visible copy.
        FrameworkElement? oculto = null;
        var pilha = new Stack<DependencyObject>();
        pilha.Push(root);
        while (pilha.Count > 0)
        {
            var atual = pilha.Pop();
            if (atual is FrameworkElement fe && GetId(fe) == id)
            {
                // A collapsed copy, such as a template or a tab that is not selected, has zero
                // size or is not visible, so it is not highlighted while a visible one exists.
                if (fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0) return fe;
                oculto ??= fe;
            }
            // The children are pushed in reverse so they are popped in visual order. The search is
            // depth-first, so the first visible match in the tree wins.
            for (int i = VisualTreeHelper.GetChildrenCount(atual) - 1; i >= 0; i--)
                pilha.Push(VisualTreeHelper.GetChild(atual, i));
        }
        return oculto;
    }
}
