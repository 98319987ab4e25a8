using System.Windows;
using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de spots. Toda a logica vive no view-model.
/// </summary>
public partial class SpotsView : UserControl
{
    /// <summary>
    /// No wiring is done here; the view-model is reached only through the DataContext and XAML
    /// bindings.
    /// </summary>
    public SpotsView()
    {
        InitializeComponent();
    }
}
