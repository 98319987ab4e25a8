using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>Filter forms for the two report-like screens (Reports and Reporting) — restricted to what the screen uses.</summary>
public partial class ReportFilterView : UserControl
{
    public ReportFilterView()
    {
        InitializeComponent();
    }
}
