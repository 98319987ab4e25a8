using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>Alert management screen: the settings have their own view, separate from the history.</summary>
public partial class AlertsView : UserControl
{
    public AlertsView()
    {
        InitializeComponent();
    }
}
