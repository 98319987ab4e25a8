// Substituto de Calrevik.Wpf.Themes.FieldState, da biblioteca de temas da Calrevik Digital (não servida por registro).
using System.Windows;

namespace Calrevik.Wpf.Themes;

/// <summary>Estado de validação de um campo, que os estilos do tema mostram (borda de erro).</summary>
public static class FieldState
{
    /// <summary>O campo está com valor irregular.</summary>
    public static readonly DependencyProperty HasErrorProperty = DependencyProperty.RegisterAttached(
        "HasError", typeof(bool), typeof(FieldState), new FrameworkPropertyMetadata(false));

    public static bool GetHasError(DependencyObject d) => (bool)d.GetValue(HasErrorProperty);

    public static void SetHasError(DependencyObject d, bool value) => d.SetValue(HasErrorProperty, value);
}
