using JaltaBex.Core.Access;
using JaltaBex.Core.Entities;

namespace JaltaBex.Data;

/// <summary>
/// Estado da sessão de acesso do processo, consumido pela camada de UI.
///
/// Sem usuários cadastrados (<see cref="AccessState.LoginRequired"/> false) a sessão é
/// ilimitada, de modo que uma instalação nova funciona exatamente como antes. Com eles, o
/// app começa bloqueado e só <see cref="LoginAsync"/> ou <see cref="RecoverAsync"/> abre a
/// sessão.
///
/// O bloqueio é deliberadamente de UI, não de serviço: as reprodução seguem rodando em
/// segundo plano mesmo com a interface travada.
/// </summary>
public sealed class AccessSessionManager
{
    private readonly AccessService _access;
    private readonly TimeProvider _clock;
    private AccessSession? _session;

    public AccessSessionManager(AccessService access, TimeProvider? clock = null)
    {
        _access = access;
        _clock = clock ?? TimeProvider.System;
        AutoLockMinutes = AccessSettings.DefaultAutoLockMinutes;
    }

    public bool LoginRequired { get; private set; }
    public bool IsLocked { get; private set; }
    public bool Tampered { get; private set; }
    public bool HasUsers { get; private set; }
    public int AutoLockMinutes { get; private set; }

    /// <summary>Login validado aguardando a troca de senha que ele exige.</summary>
    public AccessSession? PendingPasswordChange { get; private set; }

    /// <summary>Sessão atual, ou null quando o app está bloqueado.</summary>
    public AccessSession? Current
    {
        get
        {
            // With login not required every caller gets the unrestricted session, whatever
            // IsLocked or the stored session say.
            if (!LoginRequired) return AccessSession.Unrestricted;
            return IsLocked ? null : _session;
        }
    }

    /// <summary>Disparado ao mudar estado de bloqueio, troca de sessão ou reconfiguração.</summary>
    public event EventHandler? Changed;

    public DateTime LastActivityUtc { get; private set; }

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>Conveniência de UI: a permissão na sessão atual, sem precisar checar LoginRequired.</summary>
    public bool Can(string permission) => Current?.Can(permission) ?? false;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await ApplyStateAsync(ct);
        // Always starts locked when login is required, and any earlier session is dropped, so only
        // LoginAsync or RecoverAsync can open one.
        IsLocked = LoginRequired;
        _session = null;
        LastActivityUtc = Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Releitura periódica: pega um login ou recuperação feitos por outro processo.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // Read before ApplyStateAsync overwrites it; it is what tells a fresh switch to required
        // login apart from a state that was already required.
        var wasRequired = LoginRequired;
        await ApplyStateAsync(ct);

        if (!LoginRequired)
        {
            // Desabilitar a exigência no outro processo devolve o app ao ilimitado.
            IsLocked = false;
            _session = null;
        }
        else if (_session is not null)
        {
            // Começou a exigir com alguém já repassando: refaz o lookup, que cai quando
            // a exigência é desligada, o usuário é removido ou sua senha muda.
            _session = await _access.RefreshAsync(_session, ct);
            // A null refresh means the stored session no longer holds, so the UI locks instead of
            // keeping old permissions.
            if (_session is null)
                IsLocked = true;
        }
        else if (!wasRequired)
        {
            // Instalação nova: assim que houver um usuário e o app passar a exigir
            // login, trava a sessão ilimitada deste processo em vez de deixar tudo aberto.
            IsLocked = true;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task StartSessionAsync(AccessSession session, CancellationToken ct = default)
    {
        // State is reread first so LoginRequired and AutoLockMinutes match the database at the
        // moment the session opens.
        await ApplyStateAsync(ct);
        _session = session;
        PendingPasswordChange = null;
        IsLocked = false;
        LastActivityUtc = Now;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Valida os dados do login. Quando o usuário ainda precisa trocar a senha, a sessão
    /// não é iniciada e a pendência fica em <see cref="PendingPasswordChange"/>, para a
    /// tela de bloqueio concluir com <see cref="CompletePasswordChangeAsync"/>.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string login, string password, CancellationToken ct = default)
    {
        var result = await _access.LoginAsync(login, password, ct);
        if (!result.Ok) return result;

        // No session is opened here; Current and IsLocked stay as they were until
        // CompletePasswordChangeAsync or CancelPasswordChange.
        if (result.Session.MustChangePassword)
        {
            PendingPasswordChange = result.Session;
            Changed?.Invoke(this, EventArgs.Empty);
            return result;
        }

        await StartSessionAsync(result.Session, ct);
        return result;
    }

    /// <summary>
    /// Troca a senha do login pendente e só então abre a sessão, com as permissões já
    /// relidas do banco. Deixar de passar pelo refresh significaria começar a sessão com a
    /// identidade mas sem as permissões que ela acabou de ganhar ou perder.
    /// </summary>
    public async Task CompletePasswordChangeAsync(string? current, string newPassword, CancellationToken ct = default)
    {
        var pending = PendingPasswordChange ?? throw new InvalidOperationException("Nenhuma troca de senha pendente.");
        // If the change throws, the pending login stays set so the lock screen can retry or
        // cancel.
        await _access.ChangeOwnPasswordAsync(pending, current, newPassword, ct);

        var refreshed = await _access.RefreshAsync(pending, ct)
            ?? throw new AccessDeniedException("Usuário desativado.");
        await StartSessionAsync(refreshed, ct);
    }

    /// <summary>Desiste da troca e descarta a pendência, sem sessão.</summary>
    public void CancelPasswordChange()
    {
        PendingPasswordChange = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<RecoveryResult> RecoverAsync(
        string code, string login, string newPassword, string? name = null, CancellationToken ct = default)
    {
        var result = await _access.RecoverAsync(code, login, newPassword, name, ct);
        await StartSessionAsync(result.Session, ct);
        return result;
    }

    public async Task LockAsync(string? reason, CancellationToken ct = default)
    {
        // Does nothing when login is not required or the app is already locked, so repeated idle
        // checks log a single Lock event.
        if (!LoginRequired || IsLocked) return;

        IsLocked = true;
        PendingPasswordChange = null;
        Changed?.Invoke(this, EventArgs.Empty);
        await _access.LogEventAsync(AccessEventKind.Locked, _session, reason, ct);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (!LoginRequired) return;
        // Kept before the field is cleared so the logout event can still name the user.
        var ended = _session;

        _session = null;
        IsLocked = true;
        PendingPasswordChange = null;
        Changed?.Invoke(this, EventArgs.Empty);

        // Signing out while already locked with no session logs nothing.
        if (ended is not null)
            await _access.LogEventAsync(AccessEventKind.Logout, ended, ct: ct);
    }

    /// <summary>
    /// Confirmação por senha para uma ação numa sessão aberta, em que o operador que está
    /// usando nem sempre é quem tem a permissão: apagar um equipamento com dezenas de
    /// instalações é exatamente a horas em que o engenheiro repassa o computador.
    ///
    /// Só devolve a sessão se os dados baterem.
    /// </summary>
    public async Task<(AccessSession? Session, string? Error)>
        AuthorizeAsync(string login, string password, string permission, CancellationToken ct = default)
    {
        // Credentials are only checked here; the returned session never replaces the current one
        // and the pending password change is left as it is.
        var result = await _access.LoginAsync(login, password, ct);
        if (!result.Ok)
            return (null, result.Error);

        return result.Session.Can(permission)
            ? (result.Session, null)
            : (null, "O usuário " + result.Session.Login + " não tem permissão para isso.");
    }

    public void Touch() => LastActivityUtc = Now;

    /// <summary>
    /// Zero or a negative AutoLockMinutes turns idle locking off. With 15 minutes and last activity
    /// at 10:00 UTC, this is true from 10:15 on.
    /// </summary>
    public bool IdleExpired => LoginRequired
                               && !IsLocked
                               && AutoLockMinutes > 0
                               && Now - LastActivityUtc >= TimeSpan.FromMinutes(AutoLockMinutes);

    private async Task ApplyStateAsync(CancellationToken ct)
    {
        var state = await _access.GetStateAsync(ct);
        LoginRequired = state.LoginRequired;
        Tampered = state.Tampered;
        HasUsers = state.HasActiveUser;
        // Replaces the constructor default, AccessSettings.DefaultAutoLockMinutes, with the stored value.
        AutoLockMinutes = state.AutoLockMinutes;
    }
}
