/*
 * Acts as the window shell, tying navigation, access control and status display together. Each
 * menu entry builds its page on selection and is enabled only when the current access session
 * grants one of its permissions. Navigation requests from the Navigator or the license shortcut go
 * through GoTo, which selects the entry. The entry's Selected event then runs Navigate, which
 * either hands the new page to a one-shot configure callback or calls its default load. Session,
 * license and update events are queued onto the UI dispatcher, and a 20-second timer refreshes the
 * recording and disk summaries.
 */
using System.Collections.ObjectModel;
using System.Windows;
using JaltaBex.App.Licensing;
using JaltaBex.App.Tour;
using JaltaBex.App.Updates;
using JaltaBex.App.Views;
using JaltaBex.Audio;
using JaltaBex.Core.Access;
using JaltaBex.Core.Licensing;
using JaltaBex.Core.Updates;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Casca da janela: menu de navegação + status da gravação, do disco e da licença.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly RecorderManager _recorders;
    private readonly SettingsService _settings;

    /// <summary>
    /// Null while the session is locked; otherwise holds the page built by the selected entry, or
    /// an AboutViewModel opened outside the menu.
    /// </summary>
    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private string? _recordingStatus;
    [ObservableProperty] private string? _diskStatus;
    [ObservableProperty] private bool _diskWarning;
    [ObservableProperty] private string? _licenseBanner;
    [ObservableProperty] private bool _licenseBannerCritical;
    private readonly LicenseService _license;
    [ObservableProperty] private string? _updateBanner;
    private readonly IServiceProvider _services;
    private readonly UpdateService _updates;

    public ObservableCollection<NavItem> NavItems { get; }
    public PlayerViewModel Player { get; }
    public LoginViewModel Login { get; }

    /// <summary>
    /// Set by GoTo and consumed by the next Navigate, so a callback applies to one navigation only.
    /// </summary>
    private Func<object, Task>? _pendingConfigure;
    private readonly AccessSessionManager _sessions;
    private readonly CueService _cue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLogin), nameof(ShowUserFooter))]
    private bool _isLocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUserFooter))]
    private bool _loginEnabled;

    [ObservableProperty] private string? _userName;
    [ObservableProperty] private string? _userRole;

    /// <summary>
    /// Login.KeepVisible is not a source property here, so the constructor raises the change for
    /// ShowLogin by hand when KeepVisible changes.
    /// </summary>
    public bool ShowLogin => IsLocked || Login.KeepVisible;
    public bool ShowUserFooter => LoginEnabled && !IsLocked;

    /// <summary>
    /// An entry is allowed when the session can perform any of its permissions; with no session, no
    /// entry is allowed.
    /// </summary>
    private void ApplySession()
    {
        // Captured before IsLocked is overwritten, so an unlock can be detected below.
        var wasLocked = IsLocked;
        LoginEnabled = _sessions.LoginRequired;
        IsLocked = _sessions.IsLocked;
        var session = _sessions.Current;
        // O rodapé da navegação mostra quem entrou.
        UserName = session is { IsUnrestricted: false } ? session.Name : "";
        UserRole = session is { IsUnrestricted: false } ? session.RoleName : "";
        foreach (var item in NavItems)
            item.IsAllowed = session is not null && item.AnyOf.Any(session.Can);

        if (IsLocked)
        {
            // On lock, playback, cue state, selection and page are all dropped so nothing from the
            // previous user stays on screen behind the login.
            if (Player.IsLoaded) Player.CloseCommand.Execute(null);
            _cue.Clear();
            foreach (var item in NavItems)
                item.IsSelected = false;
            CurrentPage = null;
        }
        else if (wasLocked || CurrentPage is null || NavItems.Any(n => n.IsSelected && !n.IsAllowed))
        {
            // Reached after an unlock, when no page is shown, or when the selected entry was just
            // denied to the new session.
            OpenFirstAllowed();
        }
    }

    /// <summary>Abre o primeiro destino permitido ou, sem nenhum, a Sobre.</summary>
    private void OpenFirstAllowed()
    {
        foreach (var item in NavItems)
            item.IsSelected = false;
        // Sobre accepts every permission, so it is only skipped when the session can do nothing at
        // all; ShowAbout then opens it without selecting a menu entry.
        var first = NavItems.FirstOrDefault(n => n.IsAllowed);
        if (first is not null) first.IsSelected = true;
        else ShowAbout();
    }
    /// <summary>
    /// The reason text goes to the session manager; the lock reaches this view model through its
    /// Changed event and ApplySession.
    /// </summary>
    [RelayCommand] private Task LockAsync() => _sessions.LockAsync("Bloquear (rodapé do menu)");
    [RelayCommand] private Task SwitchUserAsync() => _sessions.SignOutAsync();

    private void RefreshLicense()
    {
        var status = _license.Status;
        LicenseBanner = status.Headline;
        LicenseBannerCritical = status.IsCritical;
    }

    /// <summary>Atalho da licença no rodapé: leva à aba de licenciamento.</summary>
    [RelayCommand] private void OpenLicense() => GoTo(new NavigationRequest("Licença", null));

    /// <summary>Caminho único para abrir um destino pelo título; ignora destinos inexistentes ou não
    /// permitidos nesta sessão.</summary>
    private void GoTo(NavigationRequest request)
    {
        // Titles are compared exactly, so callers must pass the same text as the entries below,
        // e.g. "Licença".
        var target = NavItems.FirstOrDefault(n => n.Title == request.Title);
        if (target is null || !target.IsAllowed) return;
        // Stored before the selection changes, because Navigate reads it from the entry's Selected
        // handler.
        _pendingConfigure = request.Configure;
        // An entry that is already selected is navigated directly, so a new request still rebuilds
        // and configures its page.
        if (target.IsSelected) Navigate(target);
        else target.IsSelected = true;
    }

    /// <summary>Versão instalada, exibida ao pé do menu.</summary>
    public string VersionText { get; }

    [RelayCommand]
    private void ShowAbout()
    {
        // About can be shown without its menu entry, so every entry is cleared to avoid a stale
        // highlight.
        foreach (var item in NavItems) item.IsSelected = false;
        CurrentPage = CreateAbout();
    }

    /// <summary>A Sobre, do menu ou do rodapé, com a conferência do relógio.</summary>
    private AboutViewModel CreateAbout()
    {
        // Latest is null until a clock check has finished; the check time is shown in local time.
        var clock = _services.GetRequiredService<ClockMonitor>().Latest;
        return new AboutViewModel
        {
            Update = _services.GetRequiredService<UpdateViewModel>(),
            TourGuide = _services.GetRequiredService<TourService>(),
            ClockStatus = clock is null
                ? "ainda não conferido (ou sem acesso ao servidor de hora)"
                : $"{clock.Describe()} em relação a {clock.Server} · conferido às {clock.CheckedUtc.ToLocalTime():HH:mm}",
        };
    }

    private void Navigate(NavItem item)
    {
        // Keeps a single selected entry when selection arrives through an entry's own event.
        foreach (var other in NavItems)
            if (other != item) other.IsSelected = false;
        // Each navigation asks the entry's factory for the page, so the service container decides
        // whether it is a new instance.
        CurrentPage = item.CreatePage();
        var configure = _pendingConfigure;
        _pendingConfigure = null;
        // A configure callback replaces LoadAsync; in both cases the returned task is not awaited.
        if (configure is not null)
        {
            _ = configure(CurrentPage);
            return;
        }
        if (CurrentPage is IPageLoad load)
            _ = load.LoadAsync();
    }

    public MainViewModel(RecorderManager recorders, SettingsService settings,
                         LicenseService license, IServiceProvider services,
                         UpdateService updates, CueService cue,
                         AccessSessionManager sessions, Navigator navigator)
    {
        _recorders = recorders;
        _settings = settings;
        _license = license;
        _services = services;
        _updates = updates;
        var core = Application.Current.GetType().Assembly.GetName().Version!.ToString(3);
        // A license server URL containing "staging" adds the homologação label.
        var suffix = LicenseService.ServerUrl.Contains("staging") ? " (homologação)" : "";
        VersionText = $"Versão {core}{suffix}";
        _cue = cue;
        _sessions = sessions;
        // Session changes may be raised off the UI thread; BeginInvoke queues ApplySession on the
        // dispatcher.
        _sessions.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(ApplySession);
        // A licença renovada (ou mudada) chega pelo LicenseService.
        _license.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(RefreshLicense);
        // Unlike the handlers around it, GoTo runs on whichever thread raises the request.
        navigator.Requested += (_, request) => GoTo(request);
        // Order matters: OpenFirstAllowed picks the first allowed entry, so "Ao vivo" wins
        // whenever it is permitted.
        NavItems =
        [
            new("Ao vivo", () => _services.GetRequiredService<LiveViewModel>(), Permissions.LiveView, Permissions.LiveRecord),
            new("Entradas", () => _services.GetRequiredService<InputsViewModel>(), Permissions.InputsView, Permissions.InputsEdit),
            new("Grade", () => _services.GetRequiredService<ScheduleViewModel>(), Permissions.ScheduleView, Permissions.ScheduleEdit),
            new("Spots e testemunhais", () => _services.GetRequiredService<SpotsViewModel>(), Permissions.SpotsView, Permissions.SpotsEdit),
            new("Auditoria", () => _services.GetRequiredService<AuditViewModel>(), Permissions.AuditView, Permissions.AuditRerun),
            new("Busca", () => _services.GetRequiredService<SearchViewModel>(), Permissions.SearchView),
            new("Exportar mídia", () => _services.GetRequiredService<ExportViewModel>(), Permissions.ExportView, Permissions.ExportFiles),
            new("Relatórios", () => _services.GetRequiredService<ReportsViewModel>(), Permissions.ReportsView, Permissions.ReportsConfigure),
            new("Alerta falha", () => _services.GetRequiredService<AlertsViewModel>(), Permissions.AlertsView, Permissions.AlertsEdit),
            new("Configurações", () => _services.GetRequiredService<SettingsViewModel>(), Permissions.SettingsView, Permissions.SettingsEdit),
            new("Usuários", () => _services.GetRequiredService<UsersViewModel>(), Permissions.UsersManage),
            new("Licença", () => _services.GetRequiredService<LicenseViewModel>(), Permissions.LicenseView, Permissions.LicenseManage),
            new("Logs", () => _services.GetRequiredService<LogsViewModel>(), Permissions.LogsView),
            // Sobre não tem permissão própria de ver: qualquer permissão dá acesso a ela.
            new("Sobre", CreateAbout, Permissions.All.Select(p => p.Key).ToArray()),
        ];
        // Selecting any entry, by click or by GoTo, leads into Navigate.
        foreach (var item in NavItems)
            item.Selected += (_, _) => Navigate(item);
        // Fills the banner once at startup, before any license Changed event arrives.
        RefreshLicense();
        // A null banner means no newer version is known; the publication date is shown as
        // dd/MM/yyyy.
        _updates.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(() => UpdateBanner = _updates.Available is { } u
            ? $"Nova versão {u.Versao} do Auditor de Mídia disponível (publicada em {u.Data:dd/MM/yyyy})."
            : null);
        Player = _services.GetRequiredService<PlayerViewModel>();
        // The cue service is tied to this player, which ApplySession closes along with the cue on
        // lock.
        _cue.Link(Player);
        Login = _services.GetRequiredService<LoginViewModel>();
        Login.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Login.KeepVisible)) OnPropertyChanged(nameof(ShowLogin)); };

        // The first refresh runs at once without waiting; the timer then repeats it every 20
        // seconds on the dispatcher thread.
        _ = RefreshStatusAsync();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += async (_, _) => await RefreshStatusAsync();
        timer.Start();
    }

    private async Task RefreshStatusAsync()
    {
        var recorders = _recorders.Recorders;
        // NoSignal still counts as recording, while OutOfWindow is counted separately as out of
        // range.
        var active = recorders.Count(r => r.State is RecorderState.Recording or RecorderState.NoSignal);
        // Example: states Recording, Recording, NoSignal, OutOfWindow, Stopped give active 3 and
        // outOfWindow 1, shown as "3 de 5 gravando · 1 fora da faixa".
        var outOfWindow = recorders.Count(r => r.State == RecorderState.OutOfWindow);
        RecordingStatus = recorders.Count == 0 ? "Nenhuma entrada ativa"
            : $"{active} de {recorders.Count} gravando{(outOfWindow > 0 ? $" · {outOfWindow} fora da faixa" : "")}";

        var settings = await _settings.GetAsync();
        // Null free space is treated as an unreachable recordings drive and always raises the
        // warning.
        var free = StorageInfo.FreeBytes(settings.RecordingsRoot);
        if (free is null)
        {
            DiskStatus = "Unidade de gravação indisponível";
            DiskWarning = true;
        }
        else
        {
            DiskStatus = $"{StorageInfo.FormatGb(free.Value)} livres";
            // Uses decimal gigabytes: DiskAlertGb 10 means a warning below 10,000,000,000 bytes;
            // the long literal keeps the product out of int range.
            DiskWarning = free.Value < settings.DiskAlertGb * 1_000_000_000L;
        }
    }
}
