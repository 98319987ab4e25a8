using System;
using System.Windows;
using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de usuarios: ponte dos seis PasswordBox —
/// nenhum deles e bindavel (por design, WPF nao expoe a senha como
/// propriedade de dependencia). Cada botao passa a senha digitada ao
/// view-model, e o evento ClearPasswords do view-model limpa todos
/// os campos.
/// </summary>
public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
        // The old and new values come from the event args, so no field is needed to remember which
        // view-model is subscribed.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is UsersViewModel oldVm)
            {
                oldVm.ClearPasswords -= OnClear;
            }

            if (e.NewValue is UsersViewModel vm)
            {
                vm.ClearPasswords += OnClear;
            }
        };
    }

    private UsersViewModel? Vm => DataContext as UsersViewModel;

    private void OnClear(object? sender, EventArgs e)
    {
        // All six boxes are cleared together whichever action raised the event.
        foreach (var box in new[] { EnablePassword, EnableConfirm, ReenablePassword,
                     NewUserPassword, ResetPassword, DisablePassword })
        {
            box.Clear();
        }
    }

    /// <summary>
    /// async void is needed for an event handler; an exception thrown by the awaited call is not
    /// caught here.
    /// </summary>
    private async void Reenable_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            // Passwords are read only at click time and passed as arguments, never stored on the
            // view-model by this view.
            await Vm.ReenableAsync(ReenablePassword.Password);
        }
    }

    private async void Enable_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            // Both entries go to the view-model unchanged; comparing the password with its
            // confirmation is left to EnableAsync.
            await Vm.EnableAsync(EnablePassword.Password, EnableConfirm.Password);
        }
    }

    private async void SaveUser_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.SaveUserAsync(NewUserPassword.Password);
        }
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.ResetPasswordAsync(ResetPassword.Password);
        }
    }

    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.DisableLoginAsync(DisablePassword.Password);
        }
    }
}
