using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using JaltaBex.App.Tour;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App;

/// <summary>
/// A janela do programa: menu, página atual, login e guia. Fechar pelo X só esconde a janela (o App trata
/// <see cref="Window.Closing"/>): a gravação segue na bandeja.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel, TourService tour)
    {
        InitializeComponent();
        DataContext = viewModel;

        // O guia cobre a janela e segue a página mostrada; não abre por cima do login.
        tour.Attach(this, TourLayer, () => viewModel.CurrentPage);
        tour.Blocked = () => viewModel.ShowLogin;
        CommandBindings.Add(new CommandBinding(JaltaBex.App.Tour.Tour.Start, async (_, _) => await tour.StartForCurrentAsync()));
        CommandBindings.Add(new CommandBinding(JaltaBex.App.Tour.Tour.Welcome, async (_, _) => await tour.StartAsync("boasvindas")));

        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentPage))
            {
                tour.PageChanged();
                tour.MaybeAutoStart();
            }
            else if (e.PropertyName == nameof(MainViewModel.ShowLogin) && !viewModel.ShowLogin)
            {
                tour.MaybeAutoStart();
            }
        };
        ContentRendered += (_, _) => tour.MaybeAutoStart();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) tour.MaybeAutoStart();
        };
    }
}
