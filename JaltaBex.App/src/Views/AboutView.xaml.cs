using System.Windows.Controls;

namespace JaltaBex.App.Views;

/// <summary>"About" screen: description of the system and version.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
