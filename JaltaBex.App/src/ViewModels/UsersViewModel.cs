/*
 * Backs the access settings tab: it turns login on or off, shows a recovery code, edits users,
 * edits roles through a per-screen permission matrix, sets the auto-lock minutes and lists access
 * events. Every write goes through RunAsync, which clears Error and Info, calls one AccessService
 * operation, reloads the session manager on success and reports either the success text or the
 * exception message. After a successful write, the affected lists are reloaded, usually users,
 * then roles, then events. LoadAsync must run first: it reads the login state and settings, and it
 * fills the lists only while login is on. Passwords arrive as method arguments, and ClearPasswords
 * asks the view to wipe its boxes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using JaltaBex.Core.Access;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Configurações → Acesso e usuários: login, usuários, perfis e tentativas.</summary>
public partial class UsersViewModel : ObservableObject
{
    private readonly AccessService _access;
    private readonly AccessSessionManager _sessions;
    /// <summary>
    /// Suffix added to the success message when a user is created or someone else's password is
    /// reset.
    /// </summary>
    private const string Provisional = "senha provisória (troca obrigatória no primeiro login)";

    public UsersViewModel(AccessService access, AccessSessionManager sessions)
    {
        _access = access;
        _sessions = sessions;
    }

    /// <summary>Pedido para o code-behind esvaziar as caixas de senha (passwordBox.Clear).</summary>
    public event EventHandler? ClearPasswords;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEnable), nameof(ShowManage))]
    public partial bool LoginEnabled { get; set; }

    /// <summary>
    /// The two panels that combine LoginEnabled with HasAdmins are raised here; the attribute
    /// covers the two that depend on LoginEnabled alone.
    /// </summary>
    partial void OnLoginEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCreateAdmin));
        OnPropertyChanged(nameof(ShowReenable));
    }

    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Info { get; set; }

    /// <summary>
    /// While login is off, this chooses between first-time setup (no active admin) and re-enabling
    /// (an admin already exists).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCreateAdmin), nameof(ShowReenable))]
    public partial bool HasAdmins { get; set; }

    [ObservableProperty] public partial string EnableName { get; set; } = "";
    [ObservableProperty] public partial string EnableLogin { get; set; } = "";

    /// <summary>Código de recuperação recém-gerado, exibido uma única vez para o administrador anotar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShownRecoveryCode))]
    public partial string? ShownRecoveryCode { get; set; }

    public bool HasShownRecoveryCode => ShownRecoveryCode is not null;

    /// <summary>
    /// Panel table: off with no admin shows Enable and CreateAdmin; off with an admin shows Enable
    /// and Reenable; on shows only Manage.
    /// </summary>
    public bool ShowEnable => !LoginEnabled;
    public bool ShowCreateAdmin => !LoginEnabled && !HasAdmins;
    public bool ShowReenable => !LoginEnabled && HasAdmins;
    public bool ShowManage => LoginEnabled;

    /// <summary>A aba é mostrada, mas o conteúdo dela só com a permissão usuarios.gerenciar.</summary>
    public bool TabVisible => !_sessions.LoginRequired || _sessions.Can("usuarios.gerenciar");

    public string PasswordRule => "Senha com pelo menos 8 caracteres.";

    /// <summary>
    /// Settings and the admin check are read even when login is off, because the off-state panels
    /// need them; roles, users and events are loaded only when login is on.
    /// </summary>
    public async Task LoadAsync()
    {
        LoginEnabled = _sessions.LoginRequired;
        // TabVisible reads the session manager directly and has no backing property, so it must be
        // raised by hand each time the login state is reloaded.
        OnPropertyChanged(nameof(TabVisible));

        var settings = await _access.GetSettingsAsync();
        AutoLockMinutes = settings.AutoLockMinutes.ToString();
        HasAdmins = await _access.HasActiveAdminAsync();
        if (!LoginEnabled) return;

        await LoadRolesAsync();
        await LoadUsersAsync();
        await LoadEventsAsync();
    }

    /// <summary>
    /// Evaluated on every use, so each service call sees the session that is current at that
    /// moment; with no current session, it throws instead of yielding null.
    /// </summary>
    private AccessSession Actor => _sessions.Current
        ?? throw new AccessDeniedException("A janela está bloqueada.");

    /// <summary>Executa e exibe a mensagem de erro/ok; recarrega a sessão (nome, perfil, opções).</summary>
    private async Task<bool> RunAsync(Func<Task> action, string? done = null)
    {
        Error = null;
        Info = null;
        try
        {
            await action();
            // Runs only after the action succeeds, so a failed action leaves the session as it was
            // and Info stays null.
            await _sessions.ReloadAsync();
            // A null done leaves Info empty; DisableLoginAsync passes none and writes its own text
            // after reloading.
            Info = done;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            return false;
        }
    }

    // --- Ligar / religar o login ------------------------------------------

    public async Task EnableAsync(string password, string confirm)
    {
        // The mismatch is caught locally, before any service call, so the service never sees an
        // unconfirmed password.
        if (password != confirm)
        {
            Error = "A confirmação não confere com a senha.";
            return;
        }
        // result is filled inside the lambda; the extra null test stops the method when it was
        // never set, which guards the dereferences below.
        RecoveryResult? result = null;
        if (!await RunAsync(async () =>
            {
                result = await _access.EnableLoginAsync(EnableName, EnableLogin, password);
                await _sessions.StartSessionAsync(result.Session);
            })
            || result == null) return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        EnableName = EnableLogin = "";
        // The new code is shown here and after a renewal; it stays visible until it is hidden or
        // login is disabled.
        ShownRecoveryCode = result.NewRecoveryCode;
        await LoadAsync();
        Info = "Login ativado. Você já está conectado como administrador.";
    }

    public async Task ReenableAsync(string password)
    {
        // Assigned inside the lambda; the null-forgiving use below relies on RunAsync returning
        // true only after the lambda completed.
        AccessSession? session = null;
        if (!await RunAsync(async () =>
        {
            session = await _access.ReenableLoginAsync(EnableLogin, password);
            await _sessions.StartSessionAsync(session);
        }))
            return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        EnableLogin = "";
        await LoadAsync();
        Info = $"Login religado. Você está conectado como {session!.Name}.";
    }

    [RelayCommand]
    private async Task RenewRecoveryCodeAsync()
    {
        // The dialog defaults to No, and any answer other than Yes cancels the renewal.
        if (System.Windows.MessageBox.Show("Gerar um código de recuperação novo? O código atual deixa de valer.",
                "Código de recuperação", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;
        string? code = null;
        // The code is shown only on success, but events are reloaded either way, so the attempt
        // appears in the list.
        if (await RunAsync(async () => code = await _access.RenewRecoveryCodeAsync(Actor)))
            ShownRecoveryCode = code;
        await LoadEventsAsync();
    }

    [RelayCommand]
    private void CopyRecoveryCode()
    {
        if (ShownRecoveryCode == null) return;
        // Clipboard.SetText throws COMException when another process holds the clipboard; the
        // failure is swallowed and Info is left unchanged.
        try { System.Windows.Clipboard.SetText(ShownRecoveryCode); Info = "Código copiado."; }
        catch (System.Runtime.InteropServices.COMException) { /* área de transferência ocupada */ }
    }

    [RelayCommand]
    private void PrintRecoveryCode()
    {
        if (ShownRecoveryCode == null) return;
        var dialog = new System.Windows.Controls.PrintDialog();
        // Nothing is built or printed unless the user confirms the print dialog.
        if (dialog.ShowDialog() != true) return;
        var doc = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(60), Width = 600
        };
        doc.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Auditor de Mídia — código de recuperação do login",
            FontSize = 18, FontWeight = System.Windows.FontWeights.Bold
        });
        doc.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm} no computador {Environment.MachineName}.",
            Margin = new System.Windows.Thickness(0, 8, 0, 24)
        });
        doc.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = ShownRecoveryCode,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 32
        });
        doc.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Na tela de login, \"Esqueci a senha\": com este código você cria uma senha nova para um administrador. Guarde em lugar seguro.",
            TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 24, 0, 0)
        });
        // The panel is never placed on screen, so Measure and Arrange must run by hand before
        // PrintVisual; without them, the visual has no layout size.
        doc.Measure(new System.Windows.Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        doc.Arrange(new System.Windows.Rect(doc.DesiredSize));
        dialog.PrintVisual(doc, "Código de recuperação");
    }

    [RelayCommand]
    private void HideRecoveryCode() => ShownRecoveryCode = null;

    // --- Usuários -----------------------------------------------------------
    public ObservableCollection<UserRow> Users { get; } = [];

    /// <summary>
    /// Open with a null EditingUserId means creating a user; open with an id means editing that
    /// user.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingUser), nameof(IsNewUser), nameof(EditTitle))]
    public partial bool UserEditorOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNewUser), nameof(EditTitle))]
    public partial int? EditingUserId { get; set; }

    public bool IsEditingUser => UserEditorOpen;
    /// <summary>
    /// Closed always gives false; open with a null id gives true; open with an id gives false.
    /// </summary>
    public bool IsNewUser => UserEditorOpen && EditingUserId == null;
    public string EditTitle => EditingUserId == null ? "Novo usuário" : "Editar usuário";

    [ObservableProperty] public partial string EditName { get; set; } = "";
    [ObservableProperty] public partial string EditLogin { get; set; } = "";
    [ObservableProperty] public partial RoleRow? EditRole { get; set; }
    [ObservableProperty] public partial bool EditActive { get; set; } = true;

    public string NewUserHint => "A senha digitada é provisória: o usuário cria a dele no primeiro login. "
        + PasswordRule;

    /// <summary>
    /// The list is fully replaced on every load rather than merged.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        Users.Clear();
        foreach (var user in await _access.GetUsersAsync()) Users.Add(user);
    }

    [RelayCommand]
    private void NewUser()
    {
        Error = Info = null;
        EditingUserId = null;
        EditName = EditLogin = "";
        // The default role is the one named Operador when present, otherwise the first role; with
        // no roles it is null, and saving is then refused.
        EditRole = Roles.FirstOrDefault(r => r.Name == "Operador") ?? Roles.FirstOrDefault();
        EditActive = true;
        UserEditorOpen = true;
        // Wiping the boxes stops a password typed for the previous user from carrying over.
        ClearPasswords?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void EditUser(UserRow? user)
    {
        if (user == null) return;
        Error = Info = null;
        EditingUserId = user.Id;
        EditName = user.Name;
        EditLogin = user.Login;
        // The role is matched by id in the current Roles list; when no match exists, EditRole is
        // null until the user picks one.
        EditRole = Roles.FirstOrDefault(r => r.Id == user.RoleId);
        EditActive = user.IsActive;
        UserEditorOpen = true;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CloseUserEditor()
    {
        UserEditorOpen = false;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The password is used only on creation; an update sends name, role and active flag, and never
    /// the login.
    /// </summary>
    public async Task SaveUserAsync(string password)
    {
        if (EditRole == null)
        {
            Error = "Escolha um perfil.";
            return;
        }
        // With a null EditingUserId, the service creates the user and the message names the
        // trimmed login; otherwise the existing user is updated.
        var ok = EditingUserId == null
            ? await RunAsync(() => _access.CreateUserAsync(Actor, EditName, EditLogin, password, EditRole.Id),
                $"Usuário {EditLogin.Trim()} criado com {Provisional}.")
            : await RunAsync(() => _access.UpdateUserAsync(Actor, EditingUserId!.Value, EditName, EditRole.Id,
                EditActive), "Usuário salvo.");
        if (!ok) return;
        // Closing also raises ClearPasswords; LoadRolesAsync then keeps the selected role by id.
        CloseUserEditor();
        await LoadUsersAsync();
        await LoadRolesAsync();
        await LoadEventsAsync();
    }

    public async Task ResetPasswordAsync(string password)
    {
        // Works only while an existing user is open in the editor.
        if (EditingUserId is not { } id) return;
        // When the edited user is the one logged in, the success message omits the
        // provisional-password note.
        var mine = id == _sessions.Current?.UserId;
        if (await RunAsync(() => _access.ResetPasswordAsync(Actor, id, password),
            mine ? "Sua senha foi alterada." : $"Senha redefinida: {Provisional}."))
        {
            ClearPasswords?.Invoke(this, EventArgs.Empty);
            await LoadUsersAsync();
            await LoadEventsAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteUserAsync()
    {
        // Deletion needs an existing user open in the editor; a new, unsaved user has no id.
        if (EditingUserId is not { } id) return;
        if (System.Windows.MessageBox.Show($"Excluir o usuário {EditLogin}? O histórico de acessos dele continua guardado.",
                "Excluir usuário", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;
        if (!await RunAsync(() => _access.DeleteUserAsync(Actor, id), "Usuário excluído."))
            return;
        CloseUserEditor();
        await LoadUsersAsync();
        await LoadRolesAsync();
        await LoadEventsAsync();
    }

    // --- Perfis -------------------------------------------------------------
    public ObservableCollection<RoleRow> Roles { get; } = [];
    public ObservableCollection<PermissionGroup> Matrix { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRole), nameof(RoleReadOnly), nameof(RoleCanDelete), nameof(RoleNameEditable))]
    public partial RoleRow? SelectedRole { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRole), nameof(RoleReadOnly), nameof(RoleCanDelete), nameof(RoleNameEditable))]
    public partial bool IsNewRole { get; set; }

    [ObservableProperty] public partial string RoleName { get; set; } = "";

    /// <summary>
    /// New role: HasRole true, read-only false, delete false, name editable. Built-in admin:
    /// read-only, no delete, name fixed. Custom role: editable and deletable.
    /// </summary>
    public bool HasRole => SelectedRole != null || IsNewRole;
    public bool RoleReadOnly => !IsNewRole && (SelectedRole?.IsAdmin ?? false);
    public bool RoleCanDelete => !IsNewRole && SelectedRole is { IsBuiltIn: false };
    public bool RoleNameEditable => IsNewRole || SelectedRole is { IsBuiltIn: false };

    /// <summary>
    /// Not notified by attribute; it is raised in OnSelectedRoleChanged and NewRole.
    /// </summary>
    public string RoleHint => RoleReadOnly
        ? "O Administrador tem todas as permissões (inclusive as de versões futuras) e não pode ser alterado."
        : "Marcar uma ação liga também o \"Ver\" da tela; desligar o \"Ver\" desliga as ações dela.";

    /// <summary>
    /// A null selection is ignored, so clearing it leaves the name and matrix as they were;
    /// choosing any role ends new-role mode.
    /// </summary>
    partial void OnSelectedRoleChanged(RoleRow? value)
    {
        if (value == null) return;
        IsNewRole = false;
        RoleName = value.Name;
        BuildMatrix(value.Permissions, value.IsAdmin);
        OnPropertyChanged(nameof(RoleHint));
    }

    /// <summary>
    /// An explicit id wins, otherwise the current selection is kept. A missing id falls back to the
    /// first role, or null on an empty list. In new-role mode, the selection is left alone.
    /// </summary>
    private async Task LoadRolesAsync(int? select = null)
    {
        var keep = select ?? SelectedRole?.Id;
        Roles.Clear();
        foreach (var role in await _access.GetRolesAsync()) Roles.Add(role);
        if (!IsNewRole) SelectedRole = Roles.FirstOrDefault(r => r.Id == keep) ?? Roles.FirstOrDefault();
    }

    /// <summary>
    /// Permissions.All is grouped by Screen in first-appearance order; each toggle starts checked
    /// when all is true or its key is in granted, and duplicate keys collapse in the set.
    /// </summary>
    private void BuildMatrix(IEnumerable<string> granted, bool all)
    {
        var set = new HashSet<string>(granted);
        Matrix.Clear();
        foreach (var screen in Permissions.All.GroupBy(p => p.Screen))
            Matrix.Add(new PermissionGroup(screen.Key,
                [.. screen.Select(p => new PermissionToggle(p, all || set.Contains(p.Key), OnToggle))]));
    }

    /// <summary>
    /// Keeps each screen consistent: on a screen with View, Edit and Delete, ticking Delete also
    /// ticks View, and unticking View clears Edit and Delete.
    /// </summary>
    private void OnToggle(PermissionToggle toggle)
    {
        var group = Matrix.FirstOrDefault(g => g.Items.Contains(toggle));
        if (group == null) return;
        if (!toggle.IsView && toggle.IsChecked)
            group.Items.FirstOrDefault(i => i.IsView)?.Set(true);
        if (toggle.IsView && !toggle.IsChecked)
            foreach (var item in group.Items.Where(i => !i.IsView))
                item.Set(false);
    }

    [RelayCommand]
    private void NewRole()
    {
        Error = Info = null;
        SelectedRole = null;
        IsNewRole = true;
        RoleName = "";
        // A new role starts from Permissions.ViewerDefaults with nothing forced on.
        BuildMatrix(Permissions.ViewerDefaults, all: false);
        OnPropertyChanged(nameof(RoleHint));
    }

    [RelayCommand]
    private async Task SaveRoleAsync()
    {
        // The keys come from the matrix as displayed; a null id tells the service to create a
        // role, and the returned id is kept for reselection.
        var keys = Matrix.SelectMany(g => g.Items).Where(i => i.IsChecked).Select(i => i.Info.Key).ToList();
        var id = IsNewRole ? null : SelectedRole?.Id;
        int savedId = 0;
        if (!await RunAsync(async () => savedId = await _access.SaveRoleAsync(Actor, id, RoleName, keys), "Perfil salvo."))
            return;
        // Cleared before reloading, because LoadRolesAsync skips reselection while IsNewRole is
        // set; this lets the saved role become selected.
        IsNewRole = false;
        await LoadRolesAsync(savedId);
        await LoadUsersAsync();
        await LoadEventsAsync();
    }

    [RelayCommand]
    private async Task DeleteRoleAsync()
    {
        if (SelectedRole is not { } role) return;
        if (System.Windows.MessageBox.Show($"Excluir o perfil \"{role.Name}\"?",
                "Excluir perfil", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;
        if (!await RunAsync(() => _access.DeleteRoleAsync(Actor, role.Id), "Perfil excluído."))
            return;
        // The selection is cleared, so the reload falls back to the first role.
        SelectedRole = null;
        await LoadRolesAsync();
        await LoadEventsAsync();
    }

    [RelayCommand]
    private async Task CancelRoleAsync()
    {
        // In new-role mode the selection is null, so this reload selects the first role.
        IsNewRole = false;
        await LoadRolesAsync();
    }

    // --- Opções (bloqueio automático) --------------------------------------
    [ObservableProperty] public partial string AutoLockMinutes { get; set; } = "";

    [RelayCommand]
    private async Task SaveOptionsAsync()
    {
        // Any text that is not an integer is refused here; zero means never, and other values go
        // to the service as typed.
        if (!int.TryParse(AutoLockMinutes, out var minutes))
        {
            Error = "Bloqueio automático: informe os minutos (0 = nunca).";
            return;
        }
        // The message is chosen from the value: 0 gives the switched-off text, 15 gives the
        // fifteen-minute text.
        await RunAsync(() => _access.SetAutoLockAsync(Actor, minutes),
            minutes == 0 ? "Bloqueio automático desligado." : $"A janela bloqueia depois de {minutes} min sem uso.");
        // Events are reloaded whether or not the save succeeded.
        await LoadEventsAsync();
    }

    /// <summary>Desliga o login: o programa volta a abrir sozinho e usuários/perfis ficam guardados.</summary>
    public async Task DisableLoginAsync(string password)
    {
        if (System.Windows.MessageBox.Show(
                "Desligar o login? O programa volta a abrir sem senha, com tudo liberado. Usuários e perfis ficam guardados para quando o login for ligado de novo.",
                "Desligar o login", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;
        // The password is passed to the service along with the current actor; a refusal ends the
        // method with the Error set by RunAsync.
        if (!await RunAsync(() => _access.DisableLoginAsync(Actor, password)))
            return;
        ClearPasswords?.Invoke(this, EventArgs.Empty);
        ShownRecoveryCode = null;
        // With login now off, LoadAsync skips the user, role and event loads, and ShowManage
        // becomes false.
        await LoadAsync();
        Info = "Login desligado.";
    }

    // --- Tentativas ----------------------------------------------------------
    public ObservableCollection<AccessEventRow> Events { get; } = [];

    private async Task LoadEventsAsync()
    {
        Events.Clear();
        // The event list is loaded with AccessService.EventRetentionDays.
        foreach (var item in await _access.GetEventsAsync(AccessService.EventRetentionDays))
        {
            // UTC times are shown in local time without a year; the last argument is true for
            // failed logins, lockouts and tamper detections.
            Events.Add(new AccessEventRow(
                item.WhenUtc.ToLocalTime().ToString("dd/MM HH:mm:ss"),
                Describe(item.Kind), item.Login, item.Detail,
                item.Kind is AccessEventKind.LoginFailed or AccessEventKind.LoginLockedOut or AccessEventKind.TamperDetected));
        }
    }

    [RelayCommand]
    private Task RefreshEventsAsync() => LoadEventsAsync();

    /// <summary>
    /// Public and static so other screens can label events the same way; any kind not listed falls
    /// back to the enum name.
    /// </summary>
    public static string Describe(AccessEventKind kind) => kind switch
    {
        AccessEventKind.LoginOk => "Entrou",
        AccessEventKind.LoginFailed => "Tentativa recusada",
        AccessEventKind.LoginLockedOut => "Espera por senhas erradas",
        AccessEventKind.Logout => "Saiu (trocar usuário)",
        AccessEventKind.Locked => "Janela bloqueada",
        AccessEventKind.PasswordChanged => "Trocou a senha",
        AccessEventKind.PasswordReset => "Senha redefinida",
        AccessEventKind.RecoveryUsed => "Código de recuperação usado",
        AccessEventKind.RecoveryCodeRenewed => "Código de recuperação novo",
        AccessEventKind.UserCreated => "Usuário criado",
        AccessEventKind.UserChanged => "Usuário alterado",
        AccessEventKind.UserDeleted => "Usuário excluído",
        AccessEventKind.RoleCreated => "Perfil criado",
        AccessEventKind.RoleChanged => "Perfil alterado",
        AccessEventKind.RoleDeleted => "Perfil excluído",
        AccessEventKind.LoginEnabled => "Login ativado",
        AccessEventKind.LoginDisabled => "Login desligado",
        AccessEventKind.SettingsChanged => "Opções alteradas",
        AccessEventKind.TamperDetected => "Dados de acesso alterados fora do programa",
        _ => kind.ToString()
    };
}
