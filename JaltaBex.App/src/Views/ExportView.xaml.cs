using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>Export screen (same data as Reports, for external archiving).</summary>
public partial class ExportView : UserControl
{
    public ExportView()
    {
        InitializeComponent();
    }
}
