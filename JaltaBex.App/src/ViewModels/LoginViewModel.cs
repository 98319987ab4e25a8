using JaltaBex.Core.Access;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Tela de login: entrar, trocar a própria senha (obrigatório na primeira entrada) e recuperar pelo código.
/// O estado do cadeado vive no AccessSessionManager; aqui só o que a tela altera ou exibe.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly AccessSessionManager _sessions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoginMode), nameof(IsChangeMode), nameof(IsRecoverMode), nameof(IsShowCodeMode))]
    private LoginMode _mode;

    [ObservableProperty]
    private string _login = "";

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _recoveryCode = "";

    [ObservableProperty]
    private string? _recoveryLogin = "";

    [ObservableProperty]
    private string? _recoveryName = "";

    [ObservableProperty]
    private string? _newRecoveryCode = "";

    [ObservableProperty]
    private string? _notice;

    /// <summary>Pede que a tela apague as senhas digitadas.</summary>
    public event EventHandler? ClearPasswords;

    /// <summary>Pede o foco de volta (campo de usuário) ao entrar num estado que mostra a tela.</summary>
    public event EventHandler? FocusRequested;

    public LoginViewModel(AccessSessionManager sessions)
    {
        _sessions = sessions;
        // Changed may be raised off the UI thread, so Refresh is queued on the dispatcher; with no
        // running Application the update is silently dropped.
        _sessions.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
        Refresh();
    }

    public bool IsLoginMode => Mode == LoginMode.Login;
    public bool IsChangeMode => Mode == LoginMode.ChangePassword;
    public bool IsRecoverMode => Mode == LoginMode.Recover;
    public bool IsShowCodeMode => Mode == LoginMode.ShowRecoveryCode;

    public string PasswordRule => $"Pelo menos {PasswordHasher.MinimumLength} caracteres.";

    /// <summary>Verdadeiro enquanto o código de recuperação novo está na tela.</summary>
    public bool KeepVisible => Mode == LoginMode.ShowRecoveryCode;

    partial void OnModeChanged(LoginMode value) => OnPropertyChanged(nameof(KeepVisible));

    private void Refresh()
    {
        // uma troca forçada aparece mesmo que o modo atual ainda seja o login (o app reabriu no login)
        if (_sessions.PendingPasswordChange != null) Mode = LoginMode.ChangePassword;
        else if (Mode == LoginMode.ChangePassword) Mode = LoginMode.Login;

        // Tampered with no users left means a normal login cannot succeed, so only recovery is
        // offered; tampered with users still present allows either path.
        Notice = _sessions.Tampered && !_sessions.HasUsers
            ? "Os dados de acesso deste computador foram apagados ou alterados fora do programa. Para entrar, use o código de recuperação."
            : _sessions.Tampered
                ? "Os dados de acesso foram alterados fora do programa. Entre normalmente (o login volta a valer) ou use o código de recuperação."
                : null;

        // While a new recovery code is on screen the focus request is skipped so the code view is
        // not pulled back to the user field.
        if (_sessions.IsLocked && Mode != LoginMode.ShowRecoveryCode) FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task SubmitLoginAsync(string password)
    {
        if (IsBusy) return;
        Error = null;
        // Only emptiness is checked here; password length rules apply to new passwords only, not
        // to login attempts.
        if (string.IsNullOrWhiteSpace(Login) || password.Length == 0) { Error = "Informe o usuário e a senha."; return; }

        IsBusy = true;
        try
        {
            var result = await _sessions.LoginAsync(Login, password);
            if (!result.Ok) { Error = result.Error; return; }
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            // Login is kept filled when a forced change follows, so the change screen still shows
            // who is changing; it is cleared only on a plain successful entry.
            if (_sessions.PendingPasswordChange != null) { Mode = LoginMode.ChangePassword; return; } // troca obrigatória acima da entrada
            Login = "";
        }
        finally { IsBusy = false; }
    }

    public async Task SubmitPasswordChangeAsync(string current, string? newPassword, string? confirm)
    {
        if (IsBusy) return;
        // Local validation runs before IsBusy is set, so a rejected password never disables the
        // screen.
        Error = Check(newPassword, confirm);
        if (Error != null) return;

        IsBusy = true;
        try
        {
            await _sessions.CompletePasswordChangeAsync(current, newPassword!);
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            Login = "";
            Mode = LoginMode.Login;
        }
        catch (Exception ex) when (ex is ArgumentException or System.UnauthorizedAccessException or InvalidOperationException)
        {
            Error = ex.Message;
        }
        finally { IsBusy = false; }
    }

    public async Task SubmitRecoveryAsync(string? newPassword, string? confirm)
    {
        if (IsBusy) return;
        Error = string.IsNullOrWhiteSpace(RecoveryCode) || string.IsNullOrWhiteSpace(RecoveryLogin)
            ? "Informe o código de recuperação e o usuário do administrador."
            : Check(newPassword, confirm);
        if (Error != null) return;

        IsBusy = true;
        try
        {
            // A blank name is passed as null rather than whitespace.
            var result = await _sessions.RecoverAsync(RecoveryCode!, RecoveryLogin!, newPassword!,
                string.IsNullOrWhiteSpace(RecoveryName) ? null : RecoveryName);
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            NewRecoveryCode = result.NewRecoveryCode;
            // The entered code and login are wiped before switching modes so they do not linger
            // once the replacement code is shown.
            RecoveryLogin = RecoveryName = RecoveryCode = "";
            Mode = LoginMode.ShowRecoveryCode;   // o código novo aparece agora
        }
        catch (ArgumentException ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Confere a senha nova e a confirmação antes de chamar o gerenciador de sessões.</summary>
    private static string? Check(string? newPassword, string? confirm)
    {
        var problem = PasswordHasher.Problem(newPassword);
        if (problem != null) return problem;
        return newPassword != confirm ? "A confirmação não confere com a senha nova." : null;
    }

    [RelayCommand]
    private void ShowRecover()
    {
        Error = null;
        Mode = LoginMode.Recover;
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void BackToLogin()
    {
        Error = null;
        // Leaving the change screen must cancel the pending change, otherwise the next Refresh
        // would force ChangePassword again.
        if (Mode == LoginMode.ChangePassword) _sessions.CancelPasswordChange();   // cai na entrada sem sessão
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        Mode = LoginMode.Login;
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CopyRecoveryCode()
    {
        // Clipboard access can fail with COMException when another process holds it.
        try { System.Windows.Clipboard.SetText(NewRecoveryCode); }
        catch (System.Runtime.InteropServices.COMException) { /* área de transferência ocupada - a pessoa copia à mão */ }
    }

    [RelayCommand]
    private void FinishRecovery()
    {
        // The new code is cleared on leaving so it is displayed only once.
        NewRecoveryCode = "";
        Mode = LoginMode.Login;
    }
}
