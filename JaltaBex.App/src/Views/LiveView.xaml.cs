/*
 * Code-behind that only loads the view's XAML content through InitializeComponent.
 */
using System.Windows.Controls;

namespace JaltaBex.App.Views;

public partial class LiveView : UserControl
{
    public LiveView()
    {
        InitializeComponent();
    }
}
