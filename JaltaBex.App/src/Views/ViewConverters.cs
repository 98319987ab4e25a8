using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace JaltaBex.App.Views;

/// <summary>
/// Conversores das telas (ViewResources.xaml): visibilidade por texto/valor presente, negação de
/// bool e a cor de cada "Kind" que os view-models dão aos estados (ok, warn, error, info, idle).
/// </summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>Vazio: null, texto vazio, número zero ou coleção sem itens. Com parâmetro "invert", mostra
    /// quando o valor está vazio.</summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var present = value switch
        {
            null => false,
            string s => s.Length > 0,
            int n => n != 0,
            System.Collections.ICollection c => c.Count > 0,
            _ => true,
        };
        if (parameter as string == "invert") present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>false → Visible, true → Collapsed.</summary>
public sealed class FalseToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Negação de bool (por exemplo, IsEnabled enquanto não está ocupado).</summary>
public sealed class NotConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}

/// <summary>Cor do texto de um estado pelo seu "Kind" (ok, warn, error, info; os demais em cinza).
/// Um bool vale como erro (true) ou ok (false), para os "...IsError" dos view-models.</summary>
public sealed class KindToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value is bool isError ? (isError ? "error" : "ok") : value as string) switch
        {
            "ok" => Brushes.ForestGreen,
            "warn" => Brushes.DarkOrange,
            "error" => Brushes.Firebrick,
            "info" => Brushes.SteelBlue,
            _ => Brushes.Gray,
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Marca uma opção de uma lista de rádios quando ela é a escolhida: true se os dois valores
/// são iguais (a opção e a escolhida do view-model).</summary>
public sealed class EqualsMultiConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length == 2 && Equals(values[0], values[1]);

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => [Binding.DoNothing, Binding.DoNothing];
}
