using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>Configuration screen of the audio inputs (devices to be monitored).</summary>
public partial class InputsView : UserControl
{
    public InputsView()
    {
        InitializeComponent();
    }
}
