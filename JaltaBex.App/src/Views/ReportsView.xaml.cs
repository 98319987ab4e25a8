using System;
using System.Windows;
using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de relatorios. O campo de senha FTP e um
/// PasswordBox, cuja senha nao e bindavel: este codigo traduz a cada
/// mudanca para a propriedade plena do view-model e limpa o campo
/// quando o view-model avisa que a senha foi limpa.
/// </summary>
public partial class ReportsView : UserControl
{
    private ReportsViewModel? _vm;

    public ReportsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous view-model first, so a replaced one no longer clears this
            // box and is not kept alive by the subscription.
            if (_vm is not null)
            {
                _vm.PasswordCleared -= OnPasswordCleared;
            }

            _vm = DataContext as ReportsViewModel;
            if (_vm is not null)
            {
                _vm.PasswordCleared += OnPasswordCleared;
            }
        };
    }

    private void FtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            // Every keystroke overwrites the view-model value with the full box content; an empty
            // box sends an empty string.
            _vm.FtpPassword = FtpPasswordBox.Password;
        }
    }

    private void OnPasswordCleared(object? sender, EventArgs e)
    {
        FtpPasswordBox.Clear();
    }
}
