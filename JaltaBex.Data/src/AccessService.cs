/*
 * Manages access to the app: user accounts, roles and their permissions, password checks with an
 * escalating lockout, recovery codes and an audit trail of access events. Each method that touches
 * the database opens its own short-lived context from the factory, so nothing tracked carries over
 * between calls. The login switch and the recovery-code hash live in two places, the settings row
 * and the protection file behind the guard. Methods that change either one save the database first
 * and then rewrite the file from the saved settings. Most changes end by appending an event
 * through AddEventAsync, which saves on its own, and then raising Changed so listeners can reload.
 */
using System.Text.Json;
using JaltaBex.Core.Access;
using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>
/// Controle de acesso: usuários, perfis, sessão, bloqueio, redefinição de senha
/// e a auditoria (LGPD).
///
/// <para>O estado do login fica no banco e no arquivo de proteção. Se o arquivo exige
/// login e o banco diz "desligado", <see cref="GetStateAsync"/> trata o login como
/// ligado e grava o evento <c>TamperDetected</c>.</para>
/// </summary>
public class AccessService(IDbContextFactory<AuditorDbContext> dbFactory, IAccessGuard guard, TimeProvider? clock = null)
{
    /// <summary>Perfil que tudo pode.</summary>
    public const string AdminRoleName = "Administrador";
    /// <summary>Quem FAZ a perícia (upload, exames, papel, chave da mídia).</summary>
    public const string OperatorRoleName = "Operador";
    /// <summary>Quem só CONSULTA.</summary>
    public const string ViewerRoleName = "Consulta";

    /// <summary>
    /// Every fifth consecutive wrong password (5, 10, 15…) starts a lock. The counter is not reset
    /// when a lock starts, so after a lock expires the next lock comes five wrong passwords later.
    /// </summary>
    public const int AttemptsBeforeLock = 5;
    /// <summary>
    /// Cap on the lock length. The doubling in LoginAsync would reach 16 minutes at the 25th
    /// failure, so this cap holds it at 15.
    /// </summary>
    public const int MaxLockMinutes = 15;
    /// <summary>Retenção mínima da trilha de auditoria (LGPD): 90 dias.</summary>
    public const int EventRetentionDays = 90;

    /// <summary>
    /// A single message for an unknown user, a disabled user and a wrong password. Only the audit
    /// detail tells these cases apart.
    /// </summary>
    private const string GenericLoginError = "Usuário ou senha incorretos.";

    /// <summary>
    /// Relógio injetado (<see cref="TimeProvider"/>), ou o do sistema.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// All timestamps here (lockouts, last login, events, guard writes, retention limits) come from
    /// this property, so an injected TimeProvider controls them all.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>O estado no banco mudou (alguém fez login, mudou etc): o app pode se atualizar.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Estado de proteção visto por uma sessão.
    /// </summary>
    public async Task<AccessState> GetStateAsync(CancellationToken ct = default)
    {
        // A fresh context per call; it is disposed when the method returns.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // A missing settings row reads as a new default AccessSettings, so a database that has
        // never been configured reports whatever the defaults hold.
        AccessSettings s = await db.AccessSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == AccessSettings.SingletonId, ct) ?? new AccessSettings();
        // Counts active users of any role, not only administrators.
        bool hasUsers = await db.Users.AnyAsync(u => u.IsActive, ct);
        // The guard result carries both the file's opinion (RequiresLogin) and how the read went
        // (Status), which the tamper detail below uses.
        AccessGuardRead file = guard.Read();

        // Tampering is one-sided: database off with the file on. Database on with the file off is
        // not flagged, because the database alone already forces the login.
        bool tampered = !s.LoginEnabled && file.RequiresLogin;
        if (tampered)
        {
            // This runs on every call while the mismatch lasts. Each state read while tampered
            // adds one TamperDetected event, until a login or recovery writes the database back.
            await AddEventAsync(db, AccessEventKind.TamperDetected, null, "", file.Status == AccessGuardReadStatus.Unreadable
                ? "arquivo de proteção ilegível"
                : "banco com o login desligado, arquivo de proteção ligado", ct);
        }
        // Either source turning the login on is enough. A file that demands login therefore cannot
        // be switched off by editing the database.
        return new AccessState(s.LoginEnabled || file.RequiresLogin, tampered, hasUsers, s.AutoLockMinutes);
    }

    /// <summary>
    /// Read-only copy of the settings; with no row, the defaults are returned. Changes to it are
    /// not saved.
    /// </summary>
    public async Task<AccessSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Untracked query, so the caller can't persist edits through this object.
        return await db.AccessSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == AccessSettings.SingletonId, ct) ?? new AccessSettings();
    }

    /// <summary>
    /// Liga o login e cria o PRIMEIRO administrador. O código de recuperação é gerado
    /// agora (o chamador o mostra) e gravado no banco e no arquivo.
    /// Só é aceito sem login E sem nenhum administrador ativo.
    /// </summary>
    public async Task<RecoveryResult> EnableLoginAsync(string name, string login, string password, CancellationToken ct = default)
    {
        // GetStateAsync may itself log a TamperDetected event before this check throws.
        if ((await GetStateAsync(ct)).LoginRequired)
            throw new InvalidOperationException("O login já está ligado.");
        // Checked even when the login is off, so a database that still holds an active admin must
        // go through ReenableLoginAsync instead of minting a second "first" admin.
        if (await HasActiveAdminAsync(ct))
            throw new InvalidOperationException("Já existe um administrador: religue o login com ele.");

        // A separate context from the ones used by the two checks above; those have already been
        // disposed.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // This saves before the admin is built, so newly created built-in roles already have
        // database Ids when roles[AdminRoleName].Id is read.
        Dictionary<string, AccessRole> roles = await EnsureBuiltInRolesAsync(db, ct);

        // NewUser validates the name, login and password strength and throws ArgumentException
        // before anything of the user is saved.
        AppUser admin = NewUser(name, login, password, roles[AdminRoleName].Id);
        // The first admin counts as logged in right away, since a session is returned at the end.
        admin.LastLoginUtc = Now;
        // With a null exceptId no user is excluded, so any existing login with the same
        // case-folded key is rejected.
        await EnsureLoginFreeAsync(db, admin.LoginKey, null, ct);
        db.Users.Add(admin);

        // Tracked settings row (or a new one that gets added), so the edits below are saved by
        // SaveChangesAsync.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        settings.LoginEnabled = true;
        // Only the hash goes into settings; the plain code exists only in this local and in the
        // returned result.
        string code = SetRecoveryCode(settings);
        // One save commits the user, the login switch and the recovery hash together.
        await db.SaveChangesAsync(ct);
        // The file is written after the database commit. If it were written first and the save
        // failed, the file would say login on while the database says off, which GetStateAsync
        // reports as tampering.
        WriteGuard(settings);

        // Events are saved separately, after the state change has already been committed.
        await AddEventAsync(db, AccessEventKind.UserCreated, admin.Id, admin.Login, $"administrador \"{admin.Name}\" (ativação do login)", ct);
        await AddEventAsync(db, AccessEventKind.LoginEnabled, admin.Id, admin.Login, "", ct);
        // Raised only after the state is committed, so listeners that reload see the new values.
        Changed?.Invoke(this, EventArgs.Empty);

        // Rebuilds the session from the database, reading the role and its permissions as just
        // saved.
        AccessSession session = await SessionForAsync(db, admin.Id, ct);
        return new RecoveryResult(session, code);
    }

    /// <summary>
    /// Existe ALGUM administrador ativo? É a trava da estreia do login
    /// (<see cref="EnableLoginAsync"/>).
    /// </summary>
    public async Task<bool> HasActiveAdminAsync(CancellationToken ct = default)
    {
        // Inactive admins do not count; this is the same condition EnsureAnotherAdminAsync uses,
        // minus the excluded Id.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // The Role navigation is resolved inside the query, so no Include is needed.
        return await db.Users.AnyAsync(u => u.IsActive && u.Role.IsAdmin, ct);
    }

    /// <summary>
    /// Religa o login com um ADMINISTRADOR: pede o usuário e a senha de um administrador
    /// ativo, religa o login e abre a sessão.
    /// </summary>
    public async Task<AccessSession> ReenableLoginAsync(string login, string password, CancellationToken ct = default)
    {
        // Re-enabling makes sense only when both the database and the file have the login off.
        if ((await GetStateAsync(ct)).LoginRequired)
            throw new InvalidOperationException("O login já está ligado.");

        // Case-folded and trimmed, matching how LoginKey was stored by NewUser.
        string key = LoginKeyOf(login);
        // Role is included because the check below needs IsAdmin.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // A missing user, an inactive user, a non-admin and a wrong password all take the same
        // path. The password is verified only after the user and role checks pass, because of the
        // short-circuit.
        AppUser? user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.LoginKey == key, ct);
        // Compared with `!= true` so that a null user or a null Role also fails the check without
        // a null dereference.
        if (user?.IsActive != true || user.Role?.IsAdmin != true
            || !PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
        {
            // user?.Id is null when the login doesn't exist; the typed login is still kept in the
            // event.
            await AddEventAsync(db, AccessEventKind.LoginFailed, user?.Id, login.Trim(),
                "religar o login: administrador ou senha incorretos", ct);
            // This throws instead of returning a LoginResult, unlike LoginAsync. Callers must
            // catch ArgumentException.
            throw new ArgumentException("Usuário ou senha incorretos (precisa ser um administrador ativo).");
        }

        // A successful admin re-enable also clears any lockout that admin had.
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        user.LastLoginUtc = Now;

        // The recovery code is left as it is; only the switch changes.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        settings.LoginEnabled = true;
        // Saves the user's counters and the switch in one commit, before the file is rewritten.
        await db.SaveChangesAsync(ct);
        // The rewrite also copies the database's current recovery hash into the file.
        WriteGuard(settings);

        // The "religado" detail distinguishes this from the first enable in EnableLoginAsync.
        await AddEventAsync(db, AccessEventKind.LoginEnabled, user.Id, user.Login, "religado", ct);
        Changed?.Invoke(this, EventArgs.Empty);

        // Same context is reused after AddEventAsync saved; the session query is untracked.
        return await SessionForAsync(db, user.Id, ct);
    }

    /// <summary>
    /// Tira o login. Quem faz é o próprio administrador, com a senha dele — e isso fica
    /// na trilha.
    /// </summary>
    public async Task DisableLoginAsync(AccessSession actor, string password, CancellationToken ct = default)
    {
        // The actor must hold the user-management permission before the password is even checked.
        Require(actor);
        // The actor is reloaded from the database, so a session whose user was deleted gets
        // AccessDeniedException.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // The password belongs to the acting user, not to any admin.
        AppUser user = await db.Users.FirstOrDefaultAsync(u => u.Id == actor.UserId, ct)
            ?? throw new AccessDeniedException();
        // A wrong password throws without writing an audit event.
        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
            throw new ArgumentException("Senha incorreta.");

        // Writing false here and then to the file turns both sources off together, so
        // GetStateAsync stops reporting tampering.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        settings.LoginEnabled = false;
        // Database first, then the file, as in the other switch changes.
        await db.SaveChangesAsync(ct);
        WriteGuard(settings);

        await AddEventAsync(db, AccessEventKind.LoginDisabled, actor.UserId, actor.Login, "", ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 0 means never; 1440 is one day.
    /// </summary>
    public async Task SetAutoLockAsync(AccessSession actor, int minutes, CancellationToken ct = default)
    {
        Require(actor);
        // Range is checked before any database work, so out-of-range values change nothing.
        if (minutes is < 0 or > 1440) throw new ArgumentException("Bloqueio automático: de 0 (nunca) a 1440 minutos.");

        // The file is not rewritten: it doesn't carry AutoLockMinutes.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // May insert a default settings row if none exists yet.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        settings.AutoLockMinutes = minutes;
        await db.SaveChangesAsync(ct);

        // The event records the new value only, not the previous one.
        await AddEventAsync(db, AccessEventKind.SettingsChanged, actor.UserId, actor.Login, $"bloqueio automático: {minutes} min", ct);
        // Listeners reading AccessState.AutoLockMinutes pick up the change on reload.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Entra. A mensagem de erro não diz se o usuário existe nem se a senha é que falta.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string login, string password, CancellationToken ct = default)
    {
        // Login match is case-insensitive and ignores surrounding spaces, e.g. " ana " and "ANA"
        // find the same user.
        string key = LoginKeyOf(login);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Traz só a linha do usuário; o perfil e as permissões são lidos no login bem-sucedido.
        AppUser? user = await db.Users.FirstOrDefaultAsync(u => u.LoginKey == key, ct);

        // Inactive users are refused before the lock and password checks, so their counters never
        // move.
        if (user is null || !user.IsActive)
        {
            // Failed attempts for unknown logins are recorded with no user Id; the typed login is
            // kept, trimmed.
            await AddEventAsync(db, AccessEventKind.LoginFailed, null, login.Trim(), user is null ? "usuário inexistente" : "usuário desativado", ct);
            // Same message as a wrong password.
            return new LoginResult(null, GenericLoginError);
        }

        // Checked before the password, so attempts during a lock neither count nor are verified.
        // No event is written for them.
        if (user.LockedUntilUtc is { } until && until > Now)
            return new LoginResult(null, LockedMessage(until));

        // A lock that has expired is left in place; the next good password clears it below.
        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
        {
            // The increment persists across sessions until a successful login resets it.
            user.FailedAttempts++;
            // Fires at multiples of five only: the 6th–9th failures after a lock just log
            // LoginFailed.
            if (user.FailedAttempts % AttemptsBeforeLock == 0)
            {
                // Worked values beyond the inline comment: 20 failures gives factor 3 and 8
                // minutes; 25 gives factor 4, 1<<4 = 16, capped to 15.
                int factor = Math.Min(4, user.FailedAttempts / AttemptsBeforeLock - 1); // 5→1min, 10→2, 15→4 ... máx 15 min
                // Factor is at most 4, so the shift never exceeds 16 and the cap always ends at 15
                // minutes.
                int minutes = Math.Min(MaxLockMinutes, 1 << factor);
                // The lock is measured from now; the message converts it to local time.
                user.LockedUntilUtc = Now.AddMinutes(minutes);
                // Saves the counter and the lock before logging, so the lock holds even if logging
                // fails.
                await db.SaveChangesAsync(ct);
                await AddEventAsync(db, AccessEventKind.LoginLockedOut, user.Id, user.Login, $"{user.FailedAttempts} senhas erradas: espera de {minutes} min", ct);
                // The locking attempt itself gets the locked message, not the generic one.
                return new LoginResult(null, LockedMessage(user.LockedUntilUtc!.Value));
            }
            // The new counter must be saved; AddEventAsync would also save it, but this keeps the
            // counter independent of the event.
            await db.SaveChangesAsync(ct);
            // Known users are logged with their stored login, not the typed one.
            await AddEventAsync(db, AccessEventKind.LoginFailed, user.Id, user.Login, "senha errada", ct);
            // Same wording as for unknown users, so the response doesn't reveal whether the login
            // exists.
            return new LoginResult(null, GenericLoginError);
        }

        // Any correct password resets the escalation, so the next lock starts again at 1 minute.
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        // Stored in UTC.
        user.LastLoginUtc = Now;
        // Autocura: banco com o login desligado mas arquivo de proteção ligado —
        // o login é religado no banco e o arquivo é regravado.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        // The guard file is read fresh here; a successful login is taken as the chance to
        // reconcile the two sources.
        bool healed = !settings.LoginEnabled && guard.Read().RequiresLogin;
        // Only the off-in-database case is healed; the file's own switch is never turned off here.
        if (healed) settings.LoginEnabled = true;
        // Saves the counters and, if healed, the switch in one commit.
        await db.SaveChangesAsync(ct);
        // The file is rewritten only when the database changed. The rewrite puts the database's
        // recovery hash into the file.
        if (healed) WriteGuard(settings);

        // The detail marks healed logins so the trail shows the database was corrected.
        await AddEventAsync(db, AccessEventKind.LoginOk, user.Id, user.Login, healed ? "login religado no banco" : "", ct);
        // The session is built after the save, so it reflects the reset counters.
        return new LoginResult(await SessionForAsync(db, user.Id, ct));
    }

    /// <summary>Grava um evento sobre a sessão dada (ou o de sistema, se nula).</summary>
    public async Task LogEventAsync(AccessEventKind kind, AccessSession? who, string detail = "", CancellationToken ct = default)
    {
        // A short context just for this event.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Unrestricted sessions are logged without a user Id but keep their Login text; a null
        // session gives an empty login.
        await AddEventAsync(db, kind, who is null || who.IsUnrestricted ? null : who.UserId,
            who?.Login ?? "", detail, ct);
    }

    /// <summary>
    /// Atualiza a sessão a partir do banco — devolve nulo se o usuário foi desativado
    /// ou removido no meio da sessão.
    /// </summary>
    public async Task<AccessSession?> RefreshAsync(AccessSession session, CancellationToken ct = default)
    {
        // Unrestricted sessions are returned unchanged, without a database read.
        if (session.IsUnrestricted) return session;

        // Otherwise the session is rebuilt, so role or permission edits made during the session
        // take effect.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // A deactivated or deleted user returns null, and callers should treat the session as
        // ended.
        bool stillValid = await db.Users.AnyAsync(u => u.Id == session.UserId && u.IsActive, ct);
        return stillValid ? await SessionForAsync(db, session.UserId, ct) : null;
    }

    /// <summary>
    /// Null when the user doesn't exist and also when the user has no theme set.
    /// </summary>
    public async Task<string?> GetUserThemeAsync(int userId, CancellationToken ct = default)
    {
        // Projection query: only the theme column is read.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        return await db.Users.Where(u => u.Id == userId)
            .Select(u => u.Theme)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// No permission check, no event and no Changed: it only affects the user's display preference.
    /// </summary>
    public async Task SetUserThemeAsync(int userId, string? theme, CancellationToken ct = default)
    {
        // ExecuteUpdateAsync writes straight to the database without loading the user; an unknown
        // userId updates zero rows silently.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        await db.Users.Where(u => u.Id == userId)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.Theme, theme), ct);
    }

    /// <summary>Troca a própria senha (sabendo a atual).</summary>
    public async Task ChangeOwnPasswordAsync(AccessSession actor, string current, string newPassword, CancellationToken ct = default)
    {
        // No permission check: any session may change its own password, provided it knows the
        // current one.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // The user is reloaded by Id, so a deleted user's session gets AccessDeniedException.
        AppUser user = await db.Users.FirstOrDefaultAsync(u => u.Id == actor.UserId, ct) ?? throw new AccessDeniedException();
        // The current password is verified before anything else, so a wrong one fails even when
        // the new one would be weak.
        if (!PasswordHasher.Verify(current, user.PasswordHash, user.PasswordSalt, user.PasswordIterations))
            throw new ArgumentException("A senha atual não confere.");
        // Plain ordinal string comparison of the two inputs, done before the strength check in
        // SetPassword.
        if (current == newPassword)
            throw new ArgumentException("A senha nova precisa ser diferente da atual.");
        // SetPassword throws ArgumentException with the hasher's message if the new password is
        // weak.
        SetPassword(user, newPassword);
        // Clears the forced change set by CreateUserAsync or ResetPasswordAsync.
        user.MustChangePassword = false;
        await db.SaveChangesAsync(ct);
        // No Changed event: the user list shows nothing that changes here.
        await AddEventAsync(db, AccessEventKind.PasswordChanged, user.Id, user.Login, "", ct);
    }

    /// <summary>
    /// O "esqueci a senha": o código de recuperação (o do banco ou o do arquivo de
    /// proteção) redefine a senha do administrador <paramref name="login"/> — ou o cria,
    /// se não existir — e religa o login. <b>A mesma operação gera um código novo.</b>
    /// </summary>
    public async Task<RecoveryResult> RecoverAsync(string code, string login, string newPassword, string? name = null, CancellationToken ct = default)
    {
        // Normalize returns null for input it can't parse, which is refused before any database
        // work.
        string? canonical = RecoveryCode.Normalize(code)
            ?? throw new ArgumentException("Código de recuperação inválido.");

        // Tracked context: the settings, the user and the new code are saved together below.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // A missing settings row is created here, so the check against the database then relies
        // only on the file copy.
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        // Data is null when the file is missing or unreadable, leaving only the database hash to
        // match.
        AccessGuardData? guardData = guard.Read().Data;
        // Either copy of the hash is accepted, so the code still works if one side no longer holds
        // it.
        bool codeOk = PasswordHasher.Verify(canonical, settings.RecoveryCodeHash, settings.RecoveryCodeSalt, settings.RecoveryCodeIterations)
            || (guardData is not null && PasswordHasher.Verify(canonical, guardData.RecoveryCodeHash, guardData.RecoveryCodeSalt, guardData.RecoveryCodeIterations));
        // Both failed: the event is logged with no user Id and the typed login.
        if (!codeOk)
        {
            await AddEventAsync(db, AccessEventKind.LoginFailed, null, login.Trim(),
                "código de recuperação errado", ct);
            // Same message as a malformed code.
            throw new ArgumentException("Código de recuperação inválido.");
        }

        // Makes sure the Administrador role exists and is saved, so a new admin can be given its
        // Id.
        Dictionary<string, AccessRole> roles = await EnsureBuiltInRolesAsync(db, ct);
        // The user lookup is case-insensitive, as in LoginAsync.
        string key = LoginKeyOf(login);
        // Role is included for the IsAdmin check.
        AppUser? user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.LoginKey == key, ct);
        // No account with that login: a new admin is created with the given password.
        if (user is null)
        {
            // When no display name is given, the login doubles as the name.
            user = NewUser(string.IsNullOrWhiteSpace(name) ? login : name, login, newPassword, roles[AdminRoleName].Id);
            db.Users.Add(user);
        }
        else
        {
            // Existing non-admins can't be taken over with the recovery code; ordinary users go
            // through ResetPasswordAsync.
            if (user.Role?.IsAdmin != true)
                throw new ArgumentException("O código de recuperação só redefine a senha de um administrador.");
            // Validates the new password; a weak one throws before anything is saved.
            SetPassword(user, newPassword);
            user.IsActive = true; // estava desativado, volta a valer
        }
        // The user just chose this password, so no forced change.
        user.MustChangePassword = false;
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        // Counts as a login, since a session is returned.
        user.LastLoginUtc = Now;

        // Recovery always leaves the login on.
        settings.LoginEnabled = true;
        // A new code replaces the old hash; after the file is written below, the old code matches
        // neither copy.
        string newCode = SetRecoveryCode(settings);
        // One commit for the user, the switch and the new hash.
        await db.SaveChangesAsync(ct);
        // File after database, carrying the new hash and LoginEnabled = true.
        WriteGuard(settings);

        await AddEventAsync(db, AccessEventKind.RecoveryUsed, user.Id, user.Login,
            "senha redefinida pelo código de recuperação; código novo gerado", ct);
        Changed?.Invoke(this, EventArgs.Empty);

        // The session reflects the admin role as just saved.
        AccessSession session = await SessionForAsync(db, user.Id, ct);
        // The caller must show newCode; only its hash is kept.
        return new RecoveryResult(session, newCode);
    }

    /// <summary>Gera um código de recuperação NOVO (grava banco e arquivo).</summary>
    public async Task<string> RenewRecoveryCodeAsync(AccessSession actor, CancellationToken ct = default)
    {
        // Requires the user-management permission.
        Require(actor);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        AccessSettings settings = await GetOrCreateSettingsAsync(db, ct);
        // The old code stops matching once both the row and the file hold the new hash.
        string code = SetRecoveryCode(settings);
        await db.SaveChangesAsync(ct);
        // The file also receives the current LoginEnabled value alongside the new hash.
        WriteGuard(settings);
        await AddEventAsync(db, AccessEventKind.RecoveryCodeRenewed, actor.UserId, actor.Login, "", ct);
        // Plain code for the caller to show; it isn't stored anywhere.
        return code;
    }

    // ---------------------------------------------------------------
    // Usuários e perfis
    // ---------------------------------------------------------------

    public async Task<List<UserRow>> GetUsersAsync(CancellationToken ct = default)
    {
        // Untracked list for display only.
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Active users first (false sorts before true for !IsActive), then alphabetically by name.
        return await db.Users.AsNoTracking().OrderBy(u => !u.IsActive).ThenBy(u => u.Name)
            .Select(u => new UserRow(u.Id, u.Name, u.Login, u.RoleId, u.Role.Name, u.Role.IsAdmin,
                u.IsActive, u.MustChangePassword, u.LastLoginUtc, u.LockedUntilUtc))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Requires the user-management permission. The role is looked up by Id; an unknown Id throws
    /// ArgumentException.
    /// </summary>
    public async Task<UserRow> CreateUserAsync(AccessSession actor, string name, string login, string password, int roleId, CancellationToken ct = default)
    {
        Require(actor);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        AccessRole role = await db.Roles.FirstOrDefaultAsync(r => r.Id == roleId, ct) ?? throw new ArgumentException("Escolha um perfil.");
        AppUser user = NewUser(name, login, password, role.Id);
        // New accounts must change the password chosen by the admin at first login.
        user.MustChangePassword = true;
        // Duplicate check on the case-folded key, so "Ana" and "ana" collide.
        await EnsureLoginFreeAsync(db, user.LoginKey, null, ct);
        db.Users.Add(user);
        // The save assigns user.Id, which the lookup at the end relies on.
        await db.SaveChangesAsync(ct);

        // The event belongs to the actor; the detail names the new login and role.
        await AddEventAsync(db, AccessEventKind.UserCreated, actor.UserId, actor.Login, $"{user.Login} ({role.Name})", ct);
        Changed?.Invoke(this, EventArgs.Empty);
        // Re-reads the full list and picks the new row so the result carries the role name the
        // same way GetUsersAsync builds it.
        return (await GetUsersAsync(ct)).First(u => u.Id == user.Id);
    }

    /// <summary>
    /// Changes name, role and the active flag in one call; login and password are left as they are.
    /// </summary>
    public async Task UpdateUserAsync(AccessSession actor, int userId, string name, int roleId, bool isActive, CancellationToken ct = default)
    {
        Require(actor);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Role is included because losingAdmin reads the current role.
        AppUser user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new ArgumentException("Usuário não encontrado.");
        AccessRole role = await db.Roles.FirstOrDefaultAsync(r => r.Id == roleId, ct) ?? throw new ArgumentException("Escolha um perfil.");
        // The trimmed name is what gets compared and stored.
        name = ValidName(name);

        // True only when the user is currently an active admin and the edit would remove the admin
        // role or deactivate them. An inactive admin losing the role doesn't count.
        bool losingAdmin = user.Role.IsAdmin && user.IsActive && (!role.IsAdmin || !isActive);
        // Actors can't deactivate themselves or drop their own admin role, even when other admins
        // exist.
        if (userId == actor.UserId && (!isActive || losingAdmin))
            throw new InvalidOperationException("Você não pode desativar a si mesmo nem tirar o seu próprio perfil de administrador.");
        // For another admin, at least one other active admin must remain, e.g. with two active
        // admins, demoting one is allowed but demoting the last is not.
        if (losingAdmin) await EnsureAnotherAdminAsync(db, userId, ct);

        // The list is built before the assignments below, since it compares old values with new
        // ones.
        var changes = new List<string>();
        if (user.Name != name) changes.Add($"nome \"{name}\"");
        if (user.RoleId != role.Id) changes.Add($"perfil {role.Name}");
        if (user.IsActive != isActive) changes.Add(isActive ? "reativado" : "desativado");

        user.Name = name;
        user.RoleId = role.Id;
        user.IsActive = isActive;
        // Reactivating, or saving an active user, clears any lockout and failed-attempt count.
        if (isActive) { user.FailedAttempts = 0; user.LockedUntilUtc = null; }
        await db.SaveChangesAsync(ct);

        // No event when nothing changed, though Changed is still raised below.
        if (changes.Count > 0)
            await AddEventAsync(db, AccessEventKind.UserChanged, actor.UserId, actor.Login, $"{user.Login}: " + string.Join(", ", changes), ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Redefine a senha de outro usuário (e o obriga a trocar) — é o esquecimento do dia a dia.</summary>
    public async Task ResetPasswordAsync(AccessSession actor, int userId, string newPassword, CancellationToken ct = default)
    {
        // Requires the user-management permission; no current password is needed.
        Require(actor);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        AppUser user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new ArgumentException("Usuário não encontrado.");
        // The new password must pass the hasher's strength rules or ArgumentException is thrown.
        SetPassword(user, newPassword);
        // Resetting your own password doesn't force another change; resetting anyone else's does.
        user.MustChangePassword = userId != actor.UserId;
        // Also unlocks the account.
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        await db.SaveChangesAsync(ct);
        // The detail holds the target's login; the password never appears in the trail.
        await AddEventAsync(db, AccessEventKind.PasswordReset, actor.UserId, actor.Login, user.Login, ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Requires the user-management permission and refuses deleting your own account.
    /// </summary>
    public async Task DeleteUserAsync(AccessSession actor, int userId, CancellationToken ct = default)
    {
        Require(actor);
        // Checked before opening a context, since it needs only the Ids.
        if (userId == actor.UserId) throw new InvalidOperationException("Você não pode excluir a si mesmo.");
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        AppUser user = await db.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == userId, ct) ?? throw new ArgumentException("Usuário não encontrado.");
        // Deleting the last active admin is refused; inactive admins can be deleted without this
        // check.
        if (user.Role.IsAdmin && user.IsActive) await EnsureAnotherAdminAsync(db, userId, ct);

        // Audit events keep the deleted user's Id and login as they were written.
        db.Users.Remove(user);
        await db.SaveChangesAsync(ct);
        // The detail records the login read before removal.
        await AddEventAsync(db, AccessEventKind.UserDeleted, actor.UserId, actor.Login, user.Login, ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// User counts include inactive users, matching the check in DeleteRoleAsync.
    /// </summary>
    public async Task<List<RoleRow>> GetRolesAsync(CancellationToken ct = default)
    {
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Grouped query: one entry per role that has users; roles with none fall back to 0 below.
        var counts = await db.Users.GroupBy(u => u.RoleId).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
        // Untracked, with Permissions included so the permission list can be built without further
        // queries.
        List<AccessRole> roles = await db.Roles.AsNoTracking().Include(r => r.Permissions).ToListAsync(ct);
        // Sorted in memory: the admin role first, then built-in roles in Id order, then custom
        // roles by name (their Id key is 0, so the name decides).
        return roles
            .OrderBy(r => !r.IsAdmin).ThenBy(r => !r.IsBuiltIn).ThenBy(r => r.IsBuiltIn ? r.Id : 0).ThenBy(r => r.Name)
            .Select(r => new RoleRow(r.Id, r.Name, r.IsBuiltIn, r.IsAdmin,
                // O administrador pode tudo: a grade mostra todas as permissões.
                r.IsAdmin ? Permissions.All.Select(p => p.Key).ToList() : Permissions.Normalize(r.Permissions.Select(p => p.Permission)),
                counts.GetValueOrDefault(r.Id)))
            .ToList();
    }

    /// <summary>Cria ou atualiza um perfil personalizado. Os perfis padrão e o Administrador não mudam.</summary>
    public async Task<int> SaveRoleAsync(AccessSession actor, int? roleId, string name, IEnumerable<string> permissions, CancellationToken ct = default)
    {
        // Requires the user-management permission.
        Require(actor);
        name = name.Trim();
        // Length is checked after trimming, so "   " counts as empty.
        if (name.Length is 0 or > 60) throw new ArgumentException("Dê um nome ao perfil (até 60 caracteres).");
        // Normalize is applied before saving, so the stored list is what the role grid later
        // shows.
        List<string> keys = Permissions.Normalize(permissions);

        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // When roleId is null, `r.Id != roleId` matches every role, so any existing name is a
        // clash. When editing, the role's own name is allowed.
        if (await db.Roles.AnyAsync(r => r.Name == name && r.Id != roleId, ct))
            throw new ArgumentException($"Já existe um perfil \"{name}\".");

        AccessRole role;
        // A null roleId creates a custom role; IsBuiltIn and IsAdmin keep their defaults.
        if (roleId is null)
        {
            role = new AccessRole { Name = name };
            db.Roles.Add(role);
        }
        else
        {
            // Permissions are included so Clear below removes the existing rows.
            role = await db.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == roleId, ct) ?? throw new ArgumentException("Perfil não encontrado.");
            // The admin role is refused outright, since its permissions are implicit.
            if (role.IsAdmin) throw new InvalidOperationException("O perfil Administrador tem todas as permissões e não pode ser alterado.");
            // Built-in roles may change permissions but keep their name, which
            // EnsureBuiltInRolesAsync uses to find them.
            if (role.IsBuiltIn && role.Name != name) throw new InvalidOperationException("Os perfis padrão não podem ser renomeados.");
            role.Name = name;
            // Replace-all: existing permissions are cleared and the normalized list is added back.
            role.Permissions.Clear();
        }
        role.Permissions.AddRange(keys.Select(k => new AccessRolePermission { Permission = k }));
        // The save assigns Id for a new role before it is returned.
        await db.SaveChangesAsync(ct);

        // The event kind follows whether an Id was passed in, not whether the role was found.
        await AddEventAsync(db, roleId is null ? AccessEventKind.RoleCreated : AccessEventKind.RoleChanged, actor.UserId, actor.Login,
            $"{role.Name}: {keys.Count} permissão(ões)", ct);
        Changed?.Invoke(this, EventArgs.Empty);
        return role.Id;
    }

    /// <summary>
    /// Requires the user-management permission; only custom roles with no users can be deleted.
    /// </summary>
    public async Task DeleteRoleAsync(AccessSession actor, int roleId, CancellationToken ct = default)
    {
        Require(actor);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // An unknown Id throws ArgumentException.
        AccessRole role = await db.Roles.FirstOrDefaultAsync(r => r.Id == roleId, ct) ?? throw new ArgumentException("Perfil não encontrado.");
        if (role.IsBuiltIn) throw new InvalidOperationException("Os perfis padrão não podem ser excluídos.");
        // Inactive users also block deletion, so their role must be changed first.
        int userCount = await db.Users.CountAsync(u => u.RoleId == roleId, ct);
        if (userCount > 0) throw new InvalidOperationException($"O perfil \"{role.Name}\" está em uso por {userCount} usuário(s): troque o perfil deles antes.");

        // Its permission rows go with it only if the model cascades; none are removed here
        // explicitly.
        db.Roles.Remove(role);
        await db.SaveChangesAsync(ct);
        await AddEventAsync(db, AccessEventKind.RoleDeleted, actor.UserId, actor.Login, role.Name, ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------
    // Trilha de auditoria (LGPD)
    // ---------------------------------------------------------------

    public async Task<List<AccessEvent>> GetEventsAsync(int days = EventRetentionDays, CancellationToken ct = default)
    {
        // A window of `days` back from now, e.g. the default 90 keeps events whose WhenUtc is
        // within the last 90 days.
        DateTime since = Now.AddDays(-days);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Newest first by Id, and at most 2000 rows even if more fall in the window.
        return await db.AccessEvents.AsNoTracking().Where(e => e.WhenUtc >= since)
            .OrderByDescending(e => e.Id).Take(2000).ToListAsync(ct);
    }

    /// <summary>Apaga o que passou de <see cref="EventRetentionDays"/> dias — nunca antes disso.</summary>
    public async Task<int> PurgeOldEventsAsync(CancellationToken ct = default)
    {
        // Strictly older than the limit: an event exactly 90 days old survives.
        DateTime limit = Now.AddDays(-EventRetentionDays);
        await using AuditorDbContext db = await dbFactory.CreateDbContextAsync(ct);
        // Set-based delete without loading rows; returns the number removed.
        return await db.AccessEvents.Where(e => e.WhenUtc < limit).ExecuteDeleteAsync(ct);
    }

    /// <summary>A chave que casa login com caixa diferente na digitação.</summary>
    public static string LoginKeyOf(string login) => login.Trim().ToUpperInvariant();

    /// <summary>
    /// Every admin-side operation uses the single permission key checked here.
    /// </summary>
    private static void Require(AccessSession actor)
    {
        if (!actor.Can("usuarios.gerenciar")) throw new AccessDeniedException();
    }

    /// <summary>
    /// Shows only hour and minute in the machine's local time, e.g. a lock until 14:05 UTC on a
    /// UTC−3 machine reads "às 11:05".
    /// </summary>
    private static string LockedMessage(DateTime untilUtc) =>
        $"Muitas tentativas erradas. Tente de novo às {untilUtc.ToLocalTime():HH:mm}.";

    /// <summary>
    /// Trims and enforces 1 to 100 characters.
    /// </summary>
    private static string ValidName(string name)
    {
        name = name.Trim();
        if (name.Length is 0 or > 100) throw new ArgumentException("Informe o nome (até 100 caracteres).");
        return name;
    }

    /// <summary>
    /// Builds an unsaved user; the caller checks login uniqueness and adds it.
    /// </summary>
    private static AppUser NewUser(string name, string login, string password, int roleId)
    {
        // The stored Login keeps its case, but without surrounding spaces.
        login = login.Trim();
        // Length is 3 to 40 after trimming, and no whitespace or control characters anywhere. The
        // 40 matches the login length kept by AddEventAsync.
        if (login.Length is < 3 or > 40 || login.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("O usuário precisa ter de 3 a 40 caracteres, sem espaços.");
        // LoginKey is derived from the same trimmed login, keeping lookups consistent.
        AppUser user = new() { Name = ValidName(name), Login = login, LoginKey = LoginKeyOf(login), RoleId = roleId };
        // Hashing comes last, so a weak password throws before the user is returned.
        SetPassword(user, password);
        return user;
    }

    /// <summary>
    /// Shared by creation, change, reset and recovery, so every path applies the same strength
    /// rules.
    /// </summary>
    private static void SetPassword(AppUser user, string password)
    {
        // Problem returns a message for an unacceptable password or null when it passes.
        string? problem = PasswordHasher.Problem(password);
        if (problem is not null) throw new ArgumentException(problem);
        // Hash, salt and iteration count are stored together so Verify can repeat the same
        // derivation later.
        PasswordHasher.Hashed hashed = PasswordHasher.Hash(password);
        user.PasswordHash = hashed.Hash;
        user.PasswordSalt = hashed.Salt;
        user.PasswordIterations = hashed.Iterations;
    }

    /// <summary>Gera o código novo, grava o hash nas configurações e devolve o código para o chamador mostrar.</summary>
    private static string SetRecoveryCode(AccessSettings settings)
    {
        // The code is hashed with the same hasher as passwords, and RecoverAsync checks it with
        // Verify.
        string code = RecoveryCode.New();
        var hashed = PasswordHasher.Hash(code);
        settings.RecoveryCodeHash = hashed.Hash;
        settings.RecoveryCodeSalt = hashed.Salt;
        settings.RecoveryCodeIterations = hashed.Iterations;
        // Nothing is saved here; callers save and then call WriteGuard so the file gets the same
        // hash.
        return code;
    }


    // -----------------------------------------------------------
    // O arquivo que protege o login
    // -----------------------------------------------------------

    private void WriteGuard(AccessSettings s) => guard.Write(new AccessGuardData(
        s.LoginEnabled, s.RecoveryCodeHash, s.RecoveryCodeSalt, s.RecoveryCodeIterations, Now));

    /// <summary>
    /// exceptId lets an update skip the user's own row; a null exceptId excludes nobody.
    /// </summary>
    private static async Task EnsureLoginFreeAsync(AuditorDbContext db, string loginKey, int? exceptId, CancellationToken ct)
    {
        if (await db.Users.AnyAsync(u => u.LoginKey == loginKey && u.Id != exceptId, ct))
            throw new ArgumentException("Já existe um usuário com esse login.");
    }

    /// <summary>
    /// Throws unless some active admin other than userId exists; callers use it before demoting,
    /// deactivating or deleting an admin.
    /// </summary>
    private static async Task EnsureAnotherAdminAsync(AuditorDbContext db, int userId, CancellationToken ct)
    {
        if (!await db.Users.AnyAsync(u => u.Id != userId && u.IsActive && u.Role.IsAdmin, ct))
            throw new InvalidOperationException("É preciso ter pelo menos um administrador ativo.");
    }

    /// <summary>
    /// Returns a tracked row, adding a new one if it's missing; nothing is saved here, so the
    /// caller's save commits it.
    /// </summary>
    private static async Task<AccessSettings> GetOrCreateSettingsAsync(AuditorDbContext db, CancellationToken ct)
    {
        // Tracked (no AsNoTracking), unlike GetSettingsAsync, so edits are saved.
        AccessSettings? s = await db.AccessSettings.FirstOrDefaultAsync(x => x.Id == AccessSettings.SingletonId, ct);
        if (s is null)
        {
            // Starts from the type's defaults.
            s = new AccessSettings();
            db.AccessSettings.Add(s);
        }
        return s;
    }

    /// <summary>
    /// Finds the three built-in roles by name, creating any that are missing with their default
    /// permissions. Existing ones keep whatever permissions they have.
    /// </summary>
    private static async Task<Dictionary<string, AccessRole>> EnsureBuiltInRolesAsync(AuditorDbContext db, CancellationToken ct)
    {
        // Only built-in roles are searched, so a custom role that happens to share a name doesn't
        // count.
        List<AccessRole> existing = await db.Roles.Where(r => r.IsBuiltIn).ToListAsync(ct);
        Dictionary<string, AccessRole> result = new()
        {
            [AdminRoleName] = EnsureRole(AdminRoleName, isAdmin: true, []),
            [OperatorRoleName] = EnsureRole(OperatorRoleName, isAdmin: false, Permissions.OperatorDefaults),
            [ViewerRoleName] = EnsureRole(ViewerRoleName, isAdmin: false, Permissions.ViewerDefaults),
        };
        // Saves at once so new roles have Ids when callers read them.
        await db.SaveChangesAsync(ct);
        return result;

        // Local function over `existing` and `db`; it only adds new roles and never edits found
        // ones.
        AccessRole EnsureRole(string name, bool isAdmin, IEnumerable<string> perms)
        {
            AccessRole? found = existing.FirstOrDefault(r => r.Name == name);
            // A found role is returned as it is, even if its permissions differ from the defaults.
            if (found is not null) return found;
            // The admin role gets an empty permission list; admin rights come from IsAdmin.
            found = new AccessRole
            {
                Name = name,
                IsBuiltIn = true,
                IsAdmin = isAdmin,
                Permissions = perms.Select(p => new AccessRolePermission { Permission = p }).ToList(),
            };
            // Added to the context but saved by the caller's SaveChangesAsync.
            db.Roles.Add(found);
            return found;
        }
    }

    /// <summary>A sessão de quem acabou de entrar — com o perfil e as permissões lidos agora.</summary>
    private static async Task<AccessSession> SessionForAsync(AuditorDbContext db, int userId, CancellationToken ct)
    {
        // FirstAsync throws if the user is gone; callers pass an Id they have just saved or
        // checked.
        AppUser user = await db.Users.AsNoTracking().Include(u => u.Role).ThenInclude(r => r.Permissions).FirstAsync(u => u.Id == userId, ct);
        // The admin flag travels in the session next to the normalized permission list.
        return new AccessSession(user.Id, user.Name, user.Login, user.Role.Name, user.Role.IsAdmin,
            Permissions.Normalize(user.Role.Permissions.Select(p => p.Permission)), user.MustChangePassword);
    }

    /// <summary>
    /// Appends one audit row and saves at once. That save also commits anything else pending on the
    /// same context.
    /// </summary>
    private async Task AddEventAsync(AuditorDbContext db, AccessEventKind kind, int? userId, string login, string detail, CancellationToken ct)
    {
        // WhenUtc comes from the injected clock, so retention and GetEventsAsync use the same time
        // source.
        db.AccessEvents.Add(new AccessEvent
        {
            WhenUtc = Now,
            Kind = kind,
            UserId = userId,
            Login = login.Length <= 40 ? login : login[..40],
            // Curta DE PROPÓSITO: a trilha é para a pessoa ler, não para virar despejo.
            Detail = detail.Length <= 500 ? detail : detail[..500],
        });
        // Saved per event, so every event is committed on its own, separately from the state
        // change that precedes it.
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>Estado das proteções, visto por uma sessão.</summary>
/// <param name="LoginRequired">Login ligado: o banco ou o arquivo de proteção manda o login.</param>
/// <param name="Tampered">Sinal da adulteração: banco desligado E arquivo ligado.</param>
public record AccessState(bool LoginRequired, bool Tampered, bool HasActiveUser, int AutoLockMinutes);
