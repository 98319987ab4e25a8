using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>Filter form shared by the three tabs of the Reports screen (audit, spot and transcript) — each tab shows only the fields it uses.</summary>
public partial class ReportFilterView : UserControl
{
    public ReportFilterView()
    {
        InitializeComponent();
    }
}
