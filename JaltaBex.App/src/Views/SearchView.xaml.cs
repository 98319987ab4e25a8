using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de pesquisa: coloca o foco na caixa de
/// busca ao abrir, placeholder desenhado sobre o campo (TextBox nao
/// tem hint nativo) e os atalhos de teclado: Enter pesquisa e Esc
/// limpa, na caixa de busca.
///
/// Os grupos de entrada e periodo sao traduzidos aqui, no evento
/// Checked. Cada radio carrega no Tag seu valor e o repassa ao
/// view-model.
/// </summary>
public partial class SearchView : UserControl
{
    public SearchView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Keyboard.Focus on a control that is not visible does not take effect, so focus is
            // only requested when the box is shown.
            if (QueryBox.IsVisible)
            {
                Keyboard.Focus(QueryBox);
            }

            // The placeholder is also refreshed on load, because text set before the view appears
            // raises no TextChanged here.
            UpdatePlaceholder();
            (DataContext as SearchViewModel)?.OnShown();
        };
        // Loaded and Unloaded can fire more than once as the view is shown and hidden, so OnShown
        // and OnHidden are paired per appearance.
        Unloaded += (_, _) => (DataContext as SearchViewModel)?.OnHidden();
    }

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter &&
            DataContext is SearchViewModel search)
        {
            search.SearchCommand.Execute(null);
            // Marking the key handled keeps Enter and Esc from also reaching parent controls.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape &&
                 DataContext is SearchViewModel searchEsc)
        {
            searchEsc.ClearCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        Placeholder.Visibility = string.IsNullOrEmpty(QueryBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void Input_Checked(object sender, RoutedEventArgs e)
    {
        // The pattern needs both a RadioButton and an InputFilterOption tag; any other sender is
        // ignored.
        if (sender is not RadioButton { Tag: InputFilterOption option }
            || DataContext is not SearchViewModel search
            || option.InputId == search.SelectedInputId)
        {
            // O radio do valor que ja esta aplicado nao precisa
            // disparar o comando de novo.
            return;
        }

        search.SelectInputCommand.Execute(option);
    }

    private void Period_Checked(object sender, RoutedEventArgs e)
    {
        // Unlike inputs, the period is assigned even when it equals the current value.
        if (sender is RadioButton { Tag: PeriodOption period }
            && DataContext is SearchViewModel search)
        {
            search.SelectedPeriod = period;
        }
    }
}
