/*
 * Ask opens a modal dialog, owned by a visible owner window or centered on screen, and returns a
 * session only when the dialog closes with true. Ok_Click passes the typed login, password and the
 * stored permission to the session manager's AuthorizeAsync. A failure shows the error and keeps
 * the dialog open; a success stores the session in Authorized and closes it.
 */
using System.Windows;
using System.Windows.Controls;
using JaltaBex.Core.Access;
using JaltaBex.Data;

namespace JaltaBex.App.Views;

/// <summary>Requests the login of a user authorized for the operation (supervisors).</summary>
public partial class AuthorizeWindow : Window
{
    private readonly AccessSessionManager _sessions;
    private readonly string _permission;

    private AuthorizeWindow(
        AccessSessionManager sessions,
        string permission,
        string title,
        string message)
    {
        InitializeComponent();
        _sessions = sessions;
        _permission = permission;
        TitleText.Text = title;
        MessageText.Text = message;
        Loaded += (_, _) => LoginBox.Focus();
    }

    public AccessSession? Authorized { get; private set; }

    /// <summary>Opens the dialog and returns the authorized session (null if it was canceled).</summary>
    public static AccessSession? Ask(
        Window? owner,
        AccessSessionManager sessions,
        string permission,
        string title,
        string message)
    {
        var window = new AuthorizeWindow(sessions, permission, title, message);
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return window.ShowDialog() == true ? window.Authorized : null;
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while AuthorizeAsync runs so a second click cannot start another attempt; the
        // finally block re-enables it even if the call throws.
        OkButton.IsEnabled = false;
        try
        {
            var (user, error) = await _sessions.AuthorizeAsync(LoginBox.Text, PasswordBox.Password, _permission);
            // The password is cleared after every attempt, whether it succeeded or failed.
            PasswordBox.Clear();
            if (user is null)
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
                PasswordBox.Focus();
                return;
            }

            Authorized = user;
            // Setting DialogResult closes the window, so ShowDialog in Ask returns true.
            DialogResult = true;
        }
        finally
        {
            OkButton.IsEnabled = true;
        }
    }
}
