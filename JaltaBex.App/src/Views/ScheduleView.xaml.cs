using System.Windows;
using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de rotinas agendadas. Toda a logica vive no
/// view-model.
/// </summary>
public partial class ScheduleView : UserControl
{
    /// <summary>
    /// No wiring is done here; the view-model is reached only through the DataContext and XAML
    /// bindings.
    /// </summary>
    public ScheduleView()
    {
        InitializeComponent();
    }
}
