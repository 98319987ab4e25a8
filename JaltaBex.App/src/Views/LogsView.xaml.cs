using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>System log screen.</summary>
public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
        // The screen is cached by the tab control: it reloads when it is shown again and stops polling when hidden.
        Loaded += (_, _) => (DataContext as LogsViewModel)?.SetVisible(true);
        Unloaded += (_, _) => (DataContext as LogsViewModel)?.SetVisible(false);
    }
}
