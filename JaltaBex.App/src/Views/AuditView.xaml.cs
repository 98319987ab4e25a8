using System.Windows;
using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>Audit screen (all detections, matches and possible research).</summary>
public partial class AuditView : UserControl
{
    public AuditView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Radios that are not checked raise no Checked event, so only the newly selected option sets
    /// the filter.
    /// </summary>
    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        // Each filter-menu radio's Tag is its FilterOption, which selects the filter; the view's own
        // DataContext is the AuditViewModel.
        if (sender is RadioButton { Tag: FilterOption filter } && DataContext is AuditViewModel viewModel)
        {
            viewModel.SelectedFilter = filter;
        }
    }
}
