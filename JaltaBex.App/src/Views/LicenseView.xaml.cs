using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>License management screen (activate a trial or buy one).</summary>
public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
