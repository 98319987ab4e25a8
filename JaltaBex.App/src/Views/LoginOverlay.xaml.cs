using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>Login overlay: identification (the credentials stay with the box, never in the ViewModel). Focus returns to the active box when the overlay becomes visible and in <see cref="LoginViewModel.FocusRequested"/>.</summary>
public partial class LoginOverlay : UserControl
{
    public LoginOverlay()
    {
        InitializeComponent();
        // Handlers move with the DataContext so an old ViewModel does not keep clearing or
        // focusing this overlay.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is LoginViewModel previous)
            {
                previous.ClearPasswords -= OnClear;
                previous.FocusRequested -= OnFocus;
            }

            if (e.NewValue is LoginViewModel current)
            {
                current.ClearPasswords += OnClear;
                current.FocusRequested += OnFocus;
            }
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                OnFocus(this, EventArgs.Empty);
            }
        };
        // Both key down and key up refresh the hint, so toggling Caps Lock in the overlay shows or
        // hides it immediately.
        PreviewKeyDown += (_, _) => UpdateCaps();
        PreviewKeyUp += (_, _) => UpdateCaps();
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void UpdateCaps()
    {
        CapsHint.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void is needed for a click handler; the button is not disabled, so a second click can
    /// start another login while one is pending.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm)
        {
            return;
        }

        await vm.SubmitLoginAsync(PasswordBox.Password);
        // A non-null Error after the call is taken as a failed attempt.
        if (vm.Error is not null)
        {
            // Requirement: the password field clears after a failed attempt.
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
    }

    private async void Change_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.SubmitPasswordChangeAsync(CurrentBox.Password, NewBox.Password, ConfirmBox.Password);
        }
    }

    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null)
        {
            await Vm.SubmitRecoveryAsync(RecoverNewBox.Password, RecoverConfirmBox.Password);
        }
    }

    private void OnClear(object? sender, EventArgs e)
    {
        // Every password box is cleared, including those of modes not currently shown.
        foreach (var box in new[] { PasswordBox, CurrentBox, NewBox, ConfirmBox, RecoverNewBox, RecoverConfirmBox })
        {
            box.Clear();
        }
    }

    private void OnFocus(object? sender, EventArgs e)
    {
        // After rendering (the textboxes in the new mode need to exist).
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // The overlay may have been hidden or unbound between the request and this callback.
            if (!IsVisible || Vm is not { } vm)
            {
                return;
            }

            UpdateCaps();
            System.Windows.IInputElement target = vm.Mode switch
            {
                LoginMode.ChangePassword => CurrentBox,
                LoginMode.Recover => CodeBox,
                // A pre-filled identifier (after a wrong password) goes to the password field.
                _ => string.IsNullOrEmpty(vm.Login) ? LoginBox : PasswordBox,
            };
            Keyboard.Focus(target);
        });
    }
}
