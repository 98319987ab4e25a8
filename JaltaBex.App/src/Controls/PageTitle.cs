using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JaltaBex.App.Controls;

/// <summary>
/// Título de página, com um comando para rever o tutorial.
/// </summary>
public sealed class PageTitle : Control
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(PageTitle), new PropertyMetadata(""));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Comando que inicia o tutorial.</summary>
    public static ICommand TourCommand => Tour.Tour.Start;

    static PageTitle()
    {
        // The control is only a title; it stays out of the tab order.
        FocusableProperty.OverrideMetadata(typeof(PageTitle), new FrameworkPropertyMetadata(false));
    }
}
