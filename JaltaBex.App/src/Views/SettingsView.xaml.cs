using System;
using System.Windows;
using System.Windows.Controls;
using JaltaBex.App.ViewModels;

namespace JaltaBex.App.Views;

/// <summary>
/// Code-behind da tela de ajustes: ponte das senhas da fonte de
/// stream e do certificado (PasswordBox.Password nao e bindavel).
/// As senhas passam para a propriedade plena do view-model, e o
/// campo da fonte de stream e limpo quando o view-model avisa.
/// </summary>
public partial class SettingsView : UserControl
{
    private StreamSourcesViewModel? _streams;

    public SettingsView()
    {
        InitializeComponent();
        // Each new DataContext re-hooks, because the clear event lives on the nested Streams
        // view-model, not on the settings one.
        DataContextChanged += (_, _) => HookStreams();
    }

    private void StreamPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_streams is not null)
        {
            // Changes typed before a SettingsViewModel with Streams is present are dropped, since
            // _streams is still null.
            _streams.Password = StreamPassword.Password;
        }
    }

    private void CertificatePassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel s)
        {
            // The certificate password is read from the current DataContext on each change and has
            // no clear event, so this box is never emptied by the view-model.
            s.Integration.CertificatePassword = CertificatePassword.Password;
        }
    }

    private void HookStreams()
    {
        if (_streams is not null)
        {
            // Unsubscribe from the old Streams so it cannot clear this box after the DataContext
            // changes.
            _streams.PasswordCleared -= OnPasswordCleared;
        }

        _streams = (DataContext as SettingsViewModel)?.Streams;
        if (_streams is not null)
        {
            _streams.PasswordCleared += OnPasswordCleared;
        }
    }

    private void OnPasswordCleared(object? sender, EventArgs e)
    {
        StreamPassword.Clear();
    }
}
