using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using JaltaBex.App.Access;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using JaltaBex.App.Integrity;
using JaltaBex.App.Licensing;
using JaltaBex.App.Tour;
using JaltaBex.App.Updates;
using JaltaBex.App.ViewModels;
using JaltaBex.App.Views;
using JaltaBex.Api;
using JaltaBex.Audio;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Integrity;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using JaltaBex.Matching;
using JaltaBex.Matching.Alerts;
using JaltaBex.Reporting;
using JaltaBex.Transcription;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Calrevik.Wpf.Themes;

namespace JaltaBex.App;

/// <summary>Ponto de entrada do app: monta o host, guarda o ciclo de vida das gravações, o aviso na bandeja e o encerramento pedido pelo Windows.</summary>
public partial class App : System.Windows.Application
{
    private IHost? _host;
    private ILogger _log = NullLogger.Instance;
    private bool _stopped;
    private bool _exiting;
    private bool _trayHintShown;
    private Mutex? _singleInstance;
    private TrayIcon? _tray;
    private IDisposable? _showRequests;
    private System.Windows.Threading.DispatcherTimer? _idleTimer;
    private Log4NetLoggerProvider? _logging;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;

        // O arquivo de log antes de tudo
        try
        {
            // Logging is set up first, so later startup failures reach the file. If it fails, _log
            // stays NullLogger and the app runs without file logs.
            _logging = FileLogging.Initialize();
            _log = _logging.CreateLogger("JaltaBex.App");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem pasta de dados, o programa ainda tenta rodar
        }

        // Erros fora da interface (e de tarefas sem ninguém esperando) também vão para o log, antes de o programa fechar
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => _log.LogCritical(args.ExceptionObject as Exception, "Erro fatal não tratado (o programa vai fechar)");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _log.LogError(args.Exception, "Erro não tratado em tarefa de segundo plano");
            // SetObserved stops an unobserved task exception from escalating, so it is only
            // logged.
            args.SetObserved();
        };

        // Só uma cópia do programa por máquina
        _singleInstance = new Mutex(initiallyOwned: true, @"JaltaBex.App.SingleInstance", out var createdNew);

        // Se o reset geral reinicia o programa, a cópia antiga às vezes ainda está
        // saindo quando esta nasce: tolera essa janela de segundos em vez de fechar.
        if (!createdNew && e.Args.Contains("--executar-reset", StringComparer.OrdinalIgnoreCase))
        {
            // Only a restart launched with "--executar-reset" waits, for up to 30 s. A plain
            // second launch never waits: it just activates the existing window and quits.
            createdNew = WaitForPreviousInstance(_singleInstance);
        }

        if (!createdNew)
        {
            SingleInstance.ActivateExisting();
            Shutdown();
            return;
        }

        try
        {
            Directory.CreateDirectory(DataPaths.AppDataFolder);

            // Reset geral pendente? Aplica antes de o banco abrir (e antes das migrações).
            ResetOutcome? reset = null;
            // The reset runs before BuildHost and before MigrateAsync, so no DbContext or pooled
            // connection holds the database while it is recreated.
            if (SystemReset.Default.TakePending(e.Args, DateTime.UtcNow, _log))
            {
                reset = await SystemReset.Default.ExecuteAsync(_log);
            }

            _host = BuildHost(_logging);

            // Migrações e recuperação acontecem antes de o host iniciar, para os serviços nascerem em banco pronto
            await using (var db = await _host.Services.GetRequiredService<IDbContextFactory<AuditorDbContext>>().CreateDbContextAsync())
            {
                // Migrations run before StartAsync, so hosted services such as RecorderManager
                // never touch an old schema. A freshly reset database is also created here.
                await db.Database.MigrateAsync();
            }

            // Depois do reset, recria as pastas que ele esvaziou
            if (reset is not null)
            {
                // Folder recreation needs SettingsService, which reads the migrated database, so
                // it has to come after MigrateAsync.
                await RecreateFoldersAsync();
            }

            // This runs before the host starts, so the recording policy reads the recovered
            // license state from the first segment. Its wait is capped at 15 s.
            await _host.Services.GetRequiredService<LicenseService>().RecoverRejectedLicenseAsync(TimeSpan.FromSeconds(15));

            // Recording starts here, before any login check. A locked window never stops capture.
            await _host.StartAsync();
            YtDlp.Shared.Log = _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("JaltaBex.YouTube");
            DenoRuntime.Shared.Log = YtDlp.Shared.Log;

            await LogStartupAsync(e.Args);

            // Acesso ligado? O login bloqueia a janela, mas a gravação já está rodando e segue.
            var sessions = _host.Services.GetRequiredService<AccessSessionManager>();
            await sessions.InitializeAsync();
            AccessUi.Configure(sessions, _host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("JaltaBex.Acesso"));
            if (sessions.Tampered)
            {
                // O banco diz "desligado", mas o arquivo de proteção diz "ligado": continua pedindo login
                _log.LogWarning("Login: o banco diz desligado, mas o arquivo de proteção diz ligado; a janela continua pedindo login");
            }
            else if (sessions.LoginRequired)
            {
                _log.LogInformation("Login ligado: janela bloqueada até alguém entrar (a gravação já começou)");
            }

            // The purge is not awaited, so startup does not wait for old event cleanup.
            _ = _host.Services.GetRequiredService<AccessService>().PurgeOldEventsAsync();

            // Tema escolhido pela pessoa, já na partida — antes da janela, para ela não
            // abrir num tema e trocar depois.
            var userThemes = _host.Services.GetRequiredService<UserThemeService>();
            // The theme is applied before MainWindow is resolved, so the window does not open in
            // one theme and then switch.
            _host.Services.GetRequiredService<ThemeManager>().Initialize(this, userThemes.StartupChoice());
            userThemes.Start();

            var window = _host.Services.GetRequiredService<MainWindow>();
            // Closing is hooked before the window is shown, so even the first X only hides it.
            window.Closing += OnMainWindowClosing;
            MainWindow = window;
            SetUpTray(window);
            SessionEnding += OnSessionEnding; // Windows desligando: para as gravações rápido, sem os 10 s completos
            // This rewrites the Windows auto-start entry only when it is already enabled.
            StartupRegistration.RepairIfEnabled(); // conserta a inicialização automática se o programa mudou de pasta

            // Startup with Windows passes "--bandeja". The window stays hidden, and the tray
            // balloon counts as the one-time hint, so the first close does not repeat it.
            if (e.Args.Contains("--bandeja", StringComparer.OrdinalIgnoreCase))
            {
                // Iniciado com o Windows: fica na bandeja, perto do relógio
                _trayHintShown = true;
                _tray!.Notify("Auditor de Mídia gravando", "Iniciado com o Windows. Clique aqui ou no ícone perto do relógio para abrir.");
            }
            else
            {
                BringToFront(window);
            }

            // Resultado do reset (mostrado depois de a janela subir)
            if (reset is not null)
            {
                ShowResetOutcome(window, reset);
            }
        }
        catch (Exception ex)
        {
            // Any failure after the mutex is taken ends the process with exit code 1. OS process
            // exit then frees the mutex.
            _log.LogCritical(ex, "Falha ao iniciar o programa");
            System.Windows.MessageBox.Show($"Não foi possível iniciar o Auditor de Mídia.\n\n{ex.Message}",
                                 "Auditor de Mídia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Espera uma cópia anterior do programa sair — só o necessário para a troca do reset geral.
    /// </summary>
    private static bool WaitForPreviousInstance(Mutex mutex)
    {
        try
        {
            // WaitOne returns true once the previous copy releases the mutex. On a timeout it
            // returns false, and this copy then shuts down as a duplicate.
            return mutex.WaitOne(TimeSpan.FromSeconds(30));
        }
        catch (AbandonedMutexException)
        {
            // A cópia anterior saiu sem liberar o mutex: a vez é desta
            return true;
        }
    }

    /// <summary>Recria as pastas canônicas (elas são esvaziadas pelo reset). Falhas de disco viram aviso, sem travar a partida.</summary>
    private async Task RecreateFoldersAsync()
    {
        var settings = await _host!.Services.GetRequiredService<SettingsService>().GetAsync();
        foreach (var folder in new[] { settings.RecordingsRoot, settings.SpotsRoot, settings.ExportsRoot, settings.BackupRoot })
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Reset: não foi possível criar {Folder}", folder);
            }
        }

        _log.LogWarning("Reset concluído: banco recriado; gravações em {Root}", settings.RecordingsRoot);
    }

    /// <summary>Mostra na janela o resultado do reset aplicado nesta partida.</summary>
    private static void ShowResetOutcome(Window window, ResetOutcome reset)
    {
        if (reset.Error is {} error)
        {
            System.Windows.MessageBox.Show(window, $"O reset não foi feito.\n\n{error}", "Reset do sistema", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var text = "O sistema foi resetado: banco recriado do zero e pastas esvaziadas. Os backups e os logs foram mantidos.";
        if (reset.SkippedFolders.Count > 0)
        {
            // Folders the reset skipped are listed so the user knows their content is still there.
            text += "\n\nPastas mantidas por segurança:\n" + string.Join("\n", reset.SkippedFolders);
        }
        if (reset.Failed.Count > 0)
        {
            text += $"\n\n{reset.Failed.Count} item(ns) não puderam ser apagados (em uso?):\n" +
                    string.Join("\n", reset.Failed.Take(10)) + (reset.Failed.Count > 10 ? "\n…" : "");
        }

        System.Windows.MessageBox.Show(window, text, "Reset do sistema", MessageBoxButton.OK,
                             reset.Failed.Count > 0 || reset.SkippedFolders.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Mostra a janela e a traz para a frente.</summary>
    private static void BringToFront(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        // Topmost e soltar, porque Activate sozinho não rouba o foco do Windows
        window.Topmost = true;
        // Clearing Topmost is queued at ApplicationIdle, after activation has settled. Clearing it
        // synchronously could undo the jump to the front.
        window.Activate();
        window.Dispatcher.BeginInvoke(() => window.Topmost = false, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Reset geral: termina o programa de forma ordenada e manda abrir outra cópia que o aplica.</summary>
    public async Task RestartForResetAsync()
    {
        // _exiting is shared with ExitAsync and OnSessionEnding, so only the first shutdown path
        // runs. Later requests return without doing anything.
        if (_exiting || _host is null)
        {
            return;
        }

        _exiting = true;
        _log.LogWarning("Reiniciando para executar o reset geral");

        if (MainWindow is not null)
        {
            MainWindow.IsEnabled = false; // a janela trava enquanto encerra
        }

        try
        {
            // Parada ordenada dos serviços, soltando tudo o que segura o banco
            await _host.StopAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Qualquer saída do Stop libera o mutex, sobe a cópia nova e fecha esta:
            // o reset nunca fica pendente por um erro desta parada.
            Cleanup();
            // Pooled SQLite connections keep the database file open after the host is disposed.
            // Clearing every pool here lets the new copy that applies the reset find the file
            // released.
            SqliteConnection.ClearAllPools(); // sem isto a cópia nova pode encontrar o banco ainda travado
            // ApplicationException means this thread does not own the mutex. That is ignored,
            // since the new copy then waits out the 30 s or takes it after process exit.
            try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { }

            // A outra cópia espera o mutex daqui e aplica o reset com o banco já solto
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--executar-reset") { UseShellExecute = false });
            Shutdown();
        }
    }

    /// <summary>Monta o host com todos os serviços do programa.</summary>
    private static IHost BuildHost(Log4NetLoggerProvider? logging)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.AddDebug();
        if (logging is not null)
        {
            builder.Logging.AddProvider(logging);
        }
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddFilter("System", LogLevel.Warning);

        var services = builder.Services;

        // DbContext por fábrica: os serviços singleton criam o contexto a cada operação
        // em vez de prender uma conexão SQLite por toda a vida do programa.
        services.AddDbContextFactory<AuditorDbContext>(o => o.UseSqlite(DataPaths.ConnectionString()), ServiceLifetime.Singleton);

        // A licença e as políticas entram em todos os serviços que gravam
        services.AddSingleton<LicenseService>();
        // The policy resolves to the same LicenseService instance, so policy and license state
        // never diverge.
        services.AddSingleton<IRecordingPolicy>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<SettingsService>();

        // Acesso: login opcional, com a proteção guardada pelo DPAPI
        services.AddSingleton<JaltaBex.Data.IAccessGuard>(_ => new DpapiAccessGuard());
        services.AddSingleton<AccessService>(sp =>
            new AccessService(sp.GetRequiredService<IDbContextFactory<AuditorDbContext>>(), sp.GetRequiredService<JaltaBex.Data.IAccessGuard>()));
        services.AddSingleton<AccessSessionManager>(sp => new AccessSessionManager(sp.GetRequiredService<AccessService>()));
        services.AddSingleton<LoginViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddSingleton<DatabaseBackupService>();
        services.AddSingleton<InputService>();
        services.AddSingleton<StreamSourceService>();

        // Gravação e fila de segmentos
        services.AddSingleton<AudioDeviceService>();
        services.AddSingleton<SegmentQueue>();
        services.AddSingleton<VideoSegmentQueue>();
        services.AddSingleton<VideoClipService>();
        services.AddSingleton<MediaPreviewService>();
        services.AddSingleton<AudioOutputService>();
        services.AddSingleton<CueService>();
        services.AddSingleton<RecorderManager>();

        // Programação (agenda geral e agenda aberta)
        services.AddSingleton<ScheduleService>();
        services.AddSingleton<OpenScheduleService>();

        // Alertas e integração
        services.AddSingleton<AlertService>();
        services.AddSingleton<IntegrationService>();

        // API de integração
        services.AddSingleton<ApiDependencies>(sp => new ApiDependencies(
            sp.GetRequiredService<IntegrationService>(),
            sp.GetRequiredService<InputService>(),
            sp.GetRequiredService<SpotService>(),
            sp.GetRequiredService<ScheduleService>(),
            sp.GetRequiredService<OpenScheduleService>(),
            sp.GetRequiredService<ImportService>(),
            () => sp.GetRequiredService<LicenseService>().Status.IsLicensed,
            AboutViewModel.AppVersion,
            sp.GetRequiredService<ILoggerFactory>()));

        // O host HTTP é registrado como instância única e também roda como serviço contínuo
        services.AddSingleton<IntegrationHost>(sp => new IntegrationHost(
            sp.GetRequiredService<ApiDependencies>(),
            sp.GetRequiredService<ILogger<IntegrationHost>>()));

        // Pasta de importação
        services.AddSingleton<ImportFolderService>(sp => new ImportFolderService(
            sp.GetRequiredService<IntegrationService>(),
            sp.GetRequiredService<ImportService>(),
            sp.GetRequiredService<SettingsService>(),
            () => sp.GetRequiredService<LicenseService>().Status.IsLicensed,
            sp.GetRequiredService<ILogger<ImportFolderService>>()));

        services.AddSingleton<IntegrationViewModel>();

        // Alertas de falha por SMS: o gateway fica atrás de uma interface
        services.AddSingleton<JaltaBex.Matching.Alerts.ISmsGateway, JaltaBex.Matching.Alerts.SmsDevGateway>();
        services.AddSingleton<JaltaBex.Matching.Alerts.ISmsConfigSource, JaltaBex.Matching.Alerts.SmsConfigFromSite>();
        services.AddSingleton<FailureAlertService>(sp => new FailureAlertService(
            sp.GetRequiredService<AlertService>(),
            sp.GetRequiredService<InputService>(),
            sp.GetRequiredService<JaltaBex.Matching.Alerts.ISmsGateway>(),
            sp.GetRequiredService<JaltaBex.Matching.Alerts.ISmsConfigSource>(),
            () => sp.GetRequiredService<RecorderManager>().Recorders
               .Select(r =>
               {
                   var (video, stamp) = r.VideoHealth;
                   // The video health tuple is read once per recorder, so the state and its stamp
                   // come from a single snapshot.
                   return new RecorderView(r.Input.Id, r.State, r.ProblemSinceUtc, r.IsStream, video, stamp);
               })
               .ToList(),
            () => sp.GetRequiredService<LicenseService>().Status.IsLicensed,
            sp.GetRequiredService<ILogger<FailureAlertService>>()));

        // Reprodução, impressão digital de áudio e leitura de trechos das gravações
        services.AddSingleton<PreviewPlayer>();
        services.AddSingleton<FingerprintService>();
        services.AddSingleton<RecordingWindowLoader>();
        services.AddSingleton<LiveReadAuditor>();

        // Auditoria, spots, importação e exportação
        services.AddSingleton<AuditEngine>();
        services.AddSingleton<SpotService>();
        services.AddSingleton<ImportService>();
        services.AddSingleton<AudioExportService>();
        services.AddSingleton<InputPurgeService>();

        // Transcrição: sob demanda e contínua
        services.AddSingleton<TranscriptionService>();
        services.AddSingleton<IPhraseTranscriber>(sp => sp.GetRequiredService<TranscriptionService>());
        services.AddSingleton<ContinuousTranscriptionService>();
        services.AddSingleton<TranscriptSearchService>();

        // Relatórios (spots e transcrições)
        services.AddSingleton<ReportService>();
        services.AddSingleton<TranscriptReportService>();
        services.AddTransient<TranscriptReportViewModel>();
        services.AddSingleton<SpotReportService>();
        services.AddTransient<SpotReportViewModel>();

        // Publicação dos relatórios em pasta remota
        services.AddSingleton<ReportPublishSettingsService>();
        services.AddSingleton<JaltaBex.Reporting.IRemoteFolderFactory, RemoteFolderFactory>();
        services.AddSingleton<JaltaBex.Reporting.IClipExporter, ReportClipExporter>();
        services.AddSingleton<ReportPublisher>();

        // Navegação entre as telas do programa
        services.AddSingleton<Navigator>();

        // Processos contínuos (mesma instância procurada por interface)
        services.AddHostedService<SegmentPersistenceService>();
        services.AddHostedService<VideoSegmentPersistenceService>();
        // Services registered as singletons and also hosted are resolved through sp. That way the
        // hosted service and the injected dependency are one instance, not two.
        services.AddHostedService(sp => sp.GetRequiredService<RecorderManager>());
        services.AddHostedService<RetentionService>();
        services.AddHostedService<AuditSchedulerService>();
        services.AddHostedService<OpenScheduleScanner>();
        // FailureAlertService is resolved through sp, so the tray subscription to Raised and the
        // running service share an object.
        services.AddHostedService(sp => sp.GetRequiredService<FailureAlertService>());
        services.AddHostedService(sp => sp.GetRequiredService<IntegrationHost>());
        services.AddHostedService(sp => sp.GetRequiredService<ImportFolderService>());
        services.AddHostedService<AutoTranscriptionService>();
        services.AddHostedService(sp => sp.GetRequiredService<ContinuousTranscriptionService>());
        services.AddHostedService<LogRetentionService>();
        services.AddHostedService<BackupSchedulerService>();
        services.AddSingleton<AutoReportService>();
        services.AddHostedService(sp => sp.GetRequiredService<AutoReportService>());

        // Telas
        services.AddSingleton<JaltaBex.App.ViewModels.MainViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.PlayerViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.LiveViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.ScheduleViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.AuditViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.ExportViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.SearchViewModel>();

        // Telas transient: cada visita reabre com o que mudou de fora
        services.AddTransient<JaltaBex.App.ViewModels.SpotsViewModel>();
        services.AddTransient<JaltaBex.App.ViewModels.ReportsViewModel>();
        services.AddTransient<JaltaBex.App.ViewModels.InputsViewModel>();
        services.AddTransient<JaltaBex.App.ViewModels.SettingsViewModel>();
        services.AddTransient<JaltaBex.App.ViewModels.SystemResetViewModel>();
        services.AddTransient<JaltaBex.App.ViewModels.StreamSourcesViewModel>();
        services.AddSingleton<LicenseViewModel>();
        services.AddSingleton<JaltaBex.App.ViewModels.AlertsViewModel>();
        services.AddSingleton<LogsViewModel>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<ClockMonitor>();
        services.AddSingleton<IntegrityAnchorService>();
        services.AddSingleton<ISealIdentity>(sp => sp.GetRequiredService<IntegrityAnchorService>());
        services.AddSingleton<SealProofService>();
        services.AddSingleton<SealPackageBuilder>();
        services.AddSingleton<IntegrityVerifier>();
        services.AddSingleton<ExportSeal>();
        services.AddSingleton<UpdateViewModel>();

        // Tour guiado
        services.AddSingleton<TourService>();

        // Tema visual e a escolha da pessoa
        services.AddSingleton<ThemeManager>();
        services.AddSingleton<UserThemeService>();
        services.AddSingleton<JaltaBex.App.ViewModels.AppearanceViewModel>();

        // Janela principal
        services.AddSingleton<MainWindow>();

        return builder.Build();
    }

    /// <summary>Ícone na bandeja do Windows e os avisos que aparecem nele.</summary>
    private void SetUpTray(MainWindow window)
    {
        _tray = new TrayIcon();
        _tray.OpenRequested += (_, _) => ShowMainWindow();
        _tray.ExitRequested += async (_, _) => await ExitAsync(confirm: true);

        // This assumes MainWindow's DataContext is a MainViewModel. If it is not, the cast throws
        // during startup and ends in the startup error dialog.
        var main = (MainViewModel)window.DataContext;
        _tray.SetStatus(main.RecordingStatus);
        main.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName == nameof(MainViewModel.RecordingStatus))
            {
                _tray?.SetStatus(main.RecordingStatus);
            }
        };

        // Avisos de licença na bandeja
        var license = _host!.Services.GetRequiredService<LicenseService>();
        // License and service events can arrive from background threads. BeginInvoke moves tray
        // updates onto the UI thread.
        license.Changed += (_, _) => Dispatcher.BeginInvoke(NotifyLicense);
        license.Revoked += (_, text) => Dispatcher.BeginInvoke(() => _tray?.Notify("Licença retirada", text));
        license.TrialStarted += (_, text) => Dispatcher.BeginInvoke(() => _tray?.Notify("Avaliação gratuita de 15 dias", text));

        _host.Services.GetRequiredService<AutoReportService>()
            .Failed += (_, text) => Dispatcher.BeginInvoke(() => _tray?.Notify("Relatório automático não foi enviado", text));
        _host.Services.GetRequiredService<FailureAlertService>()
            .Raised += (_, a) => Dispatcher.BeginInvoke(() => _tray?.Notify(
            a.Kind ==  AlertActionKind.Recover
                ? "Sinal de volta"
                : "Alerta: entrada sem sinal",
            a.Text));

        // Cria já a âncora de integridade
        _host.Services.GetRequiredService<IntegrityAnchorService>();

        // Versão nova: um balão só por versão
        var updates = _host!.Services.GetRequiredService<UpdateService>();
        updates.Changed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            var info = updates.Available;
            // The version last announced is persisted in UiPreferences, so a restart does not
            // repeat the balloon for the same version.
            if (info is null || UiPreferences.Load().UpdateNoticeVersion == info.Versao)
            {
                return;
            }
            // The version is recorded before notifying, so a duplicate Changed event cannot show a
            // second balloon.
            UiPreferences.Update(p => p.UpdateNoticeVersion = info.Versao);
            _tray?.Notify("Nova versão do Auditor de Mídia",
                $"A versão {info.Versao} está disponível. Para atualizar, abra Sobre → Atualizar agora.");
        });

        NotifyLicense();

        // Demonstração: a gravação parou sozinha
        _host.Services.GetRequiredService<RecorderManager>()
            .SessionEnded += (_, input) => Dispatcher.BeginInvoke(() => _tray?.Notify(
                "Demonstração: gravação parada",
                $"\"{input.Name}\" gravou 30 minutos e parou. Para continuar, clique em Gravar; para gravar sem limite, licencie o programa."));

        // Uma segunda cópia aberta pede para mostrar esta janela
        _showRequests = SingleInstance.ListenForShowRequests(() => Dispatcher.BeginInvoke(ShowMainWindow));

        SetUpAutoLock();
    }

    /// <summary>Bloqueio por falta de uso e pelo bloqueio do Windows; a gravação não para.</summary>
    private void SetUpAutoLock()
    {
        var sessions = _host!.Services.GetRequiredService<AccessSessionManager>();

        // Tecla, clique, roda ou movimento do mouse contam como uso
        InputManager.Current.PreNotifyInput += (_, args) =>
        {
            // Only real user input resets the idle clock. Other input, such as stylus or touch
            // events, does not count.
            if (args.StagingItem.Input is MouseButtonEventArgs or System.Windows.Input.KeyEventArgs or MouseWheelEventArgs ||
                    args.StagingItem.Input.RoutedEvent == Mouse.MouseMoveEvent)
            {
                sessions.Touch();
            }
        };

        // The check runs every 15 s, so a lock can arrive up to about 15 s after the configured
        // minutes run out.
        _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _idleTimer.Tick += async (_, _) =>
        {
            if (sessions.IdleExpired)
            {
                await sessions.LockAsync($"sem uso por {sessions.AutoLockMinutes} min");
            }
        };
        _idleTimer.Start();
        // SystemEvents holds a static reference to this handler. Cleanup unsubscribes it so the
        // App is not kept alive after shutdown.
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    /// <summary>Win+L, saída da sessão ou desconexão (local ou remota): a interface torna a pedir a senha; a gravação não para.</summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect
               or SessionSwitchReason.SessionLogoff or SessionSwitchReason.SessionLock)
        {
            // SessionSwitch is raised on a system thread, so the lock is marshalled to the
            // dispatcher.
            Dispatcher.BeginInvoke(async () =>
            {
                if (_host?.Services.GetService<AccessSessionManager>() is { } sessions)
                {
                    await sessions.LockAsync("Windows bloqueado");
                }
            });
        }
    }

    /// <summary>Aviso de licença na bandeja, no máximo um por dia.</summary>
    private void NotifyLicense()
    {
        var status = _host?.Services.GetRequiredService<LicenseService>().Status;
        // Only Demo and Expired states notify. A licensed state, a missing tray or a missing
        // host shows nothing.
        if (status is null || _tray is null || status.State is not (LicenseState.Demo or LicenseState.Expired))
        {
            return;
        }
        // The local date in yyyy-MM-dd form limits the notice to once per calendar day. For
        // example, a notice on 2 days apart shows twice, but two on the same day show once.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (UiPreferences.Load().LicenseNoticeDate == today)
        {
            return;
        }
        UiPreferences.Update(p => p.LicenseNoticeDate = today);
        _tray.Notify(status.IsCritical ? "Licença: atenção" : "Licença vencendo", status.Headline + " Abra o programa em Licença para renovar.");
    }

    private void ShowMainWindow()
    {
        if (MainWindow is not Window window || _exiting)
        {
            return;
        }
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Setting and clearing Topmost immediately pulls the window above others without leaving
        // it pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// X e Alt+F4 não fecham o programa: escondem a janela e deixam as gravações rodando, avisando na bandeja na primeira vez.
    /// </summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        // When shutdown is already underway, the close proceeds. Otherwise a Shutdown would be
        // cancelled by this same handler.
        if (_exiting || _stopped)
        {
            return; // Saída pela bandeja ou pelo desligamento do Windows: fecha de verdade
        }
        e.Cancel = true;
        ((Window)sender!).Hide();
        // Fechar a janela bloqueia o acesso até o próximo login
        _ = _host?.Services.GetRequiredService<AccessSessionManager>().LockAsync("janela fechada");
        if (_trayHintShown)
        {
            return;
        }
        _trayHintShown = true;
        _tray?.Notify(
            "O Auditor de Mídia continua gravando",
            "A janela foi fechada, mas as gravações seguem. Para abrir ou sair, use o ícone perto do relógio.");
    }

    /// <summary>Encerra sem perguntar, para a atualização, e solta o mutex para a versão nova.</summary>
    public async Task ExitForUpdateAsync()
    {
        _log.LogWarning("Encerrando para atualizar");
        // ExitAsync with confirm set to false skips login and the recording prompt. If another
        // exit is already running, it returns at once, and the mutex is still released.
        await ExitAsync(confirm: false);
        try
        {
            // Releasing is only valid on the thread that owns the mutex. A ReleaseMutex from a
            // different thread throws ApplicationException, which is swallowed here.
            _singleInstance?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Nada para liberar
        }
    }

    /// <summary>Encerra pelo menu da bandeja: primeiro o login (se ligado) e depois a confirmação de interromper a gravação.</summary>
    private async Task ExitAsync(bool confirm)
    {
        if (_exiting || _host is null)
        {
            return;
        }

        var who = "";

        var sessions = _host.Services.GetRequiredService<AccessSessionManager>();
        // Login is asked for first, so an unauthorized user never sees the recording-count prompt.
        if (confirm && sessions.LoginRequired)
        {
            ShowMainWindow();
            if (sessions.Can("programa.encerrar"))
            {
                who = sessions.Current!.Login;
            }
            else
            {
                var session = AuthorizeWindow.Ask(System.Windows.Application.Current.MainWindow, sessions, "programa.encerrar",
                    "Encerrar o Auditor de Mídia", "Sair do programa para a gravação. Entre com um usuário que tenha a permissão \"Encerrar o programa\".");
                if (session is null)
                {
                    return;
                }
                who = session.Login;
            }
        }

        // The count is read before confirmation, so the dialog and the log line report the same
        // number.
        var running = _host.Services.GetRequiredService<RecorderManager>().Recorders.Count;
        if (confirm && running > 0)
        {
            ShowMainWindow();
            var result = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                $"Há {running} entrada(s) gravando. Sair do programa interrompe a gravação da auditoria até ele ser aberto de novo.\n\nDeseja sair mesmo assim?",
                "Sair do Auditor de Mídia", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // _exiting is set only after both prompts are confirmed. Cancelling leaves the app fully
        // usable and able to try again.
        _exiting = true;
        _log.LogInformation("Encerrando pelo menu da bandeja ({Active} entrada(s) gravando){Who}", running, who.Length > 0 ? $" por {who}" : "");
        if (System.Windows.Application.Current.MainWindow is { } win)
        {
            win.IsEnabled = false; // trava enquanto encerra; o Shutdown fecha depois
        }
        try
        {
            await _host.StopAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            Cleanup();
            Shutdown();
        }
    }

    /// <summary>Windows encerrando a sessão: para as gravações sem esperar os 10 s completos da parada normal.</summary>
    private void OnSessionEnding(object? sender, SessionEndingCancelEventArgs e)
    {
        if (_exiting || _host is null)
        {
            return;
        }
        _exiting = true;
        _log.LogWarning("Windows encerrando a sessão ({Reason}): parando as gravações", e.ReasonSessionEnding);
        var host = _host;
        try
        {
            // SessionEnding runs on the UI thread and cannot await. Running StopAsync on the pool
            // avoids deadlocking the dispatcher. The 8 s wait caps how long Windows is held. On
            // timeout the code moves on and continues to Cleanup.
            Task.Run(() => host.StopAsync(TimeSpan.FromSeconds(6))).Wait(TimeSpan.FromSeconds(8));
        }
        catch (AggregateException ex)
        {
            // Only AggregateException from Wait is caught. A stop that times out produces no
            // exception and is not logged.
            _host.Services.GetService<ILogger<App>>()?.LogError(ex, "Falha ao parar as gravações no desligamento do Windows");
        }
        Cleanup();
        Shutdown();
    }

    /// <summary>Linha de abertura no log: versão, sistema e as entradas configuradas — base para ler o que vem depois desse ponto.</summary>
    private async Task LogStartupAsync(string[] args)
    {
        var inputs = await _host!.Services.GetRequiredService<InputService>().GetAllAsync();
        var settings = await _host.Services.GetRequiredService<SettingsService>().GetAsync();
        _log.LogInformation(
            "Auditor de Mídia {Version} iniciado{Tray} · {OS} · .NET {Runtime} · {Inputs} entrada(s), {Enabled} ligada(s): {Names} · gravações em {Root}",
            AboutViewModel.AppVersion,
            args.Contains("--bandeja", StringComparer.OrdinalIgnoreCase) ? " (com o Windows, na bandeja)" : "",
            RuntimeInformation.OSDescription,
            Environment.Version,
            inputs.Count,
            inputs.Count(i => i.ShouldRecord),
            string.Join(", ", inputs.Where(i => i.ShouldRecord).Select(i => $"{i.Name} [{i.SourceType}]")),
            settings.RecordingsRoot);
    }

    private void Cleanup()
    {
        // Cleanup can be reached from the reset, tray exit and session-end paths. _stopped makes
        // it run once and also lets OnMainWindowClosing allow the real close.
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        _log.LogInformation("Programa encerrado");
        _showRequests?.Dispose();
        _idleTimer?.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _tray?.Dispose();
        _tray = null;
        // Disposing the host disposes the singletons it created, including the DbContext factory
        // and recorders.
        _host?.Dispose();
    }

    /// <summary>Exceção não tratada na interface: grava no log, avisa na tela e deixa o programa rodando.</summary>
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _log.LogError(e.Exception, "Erro não tratado na interface");
        System.Windows.MessageBox.Show(e.Exception.Message, "Erro inesperado", MessageBoxButton.OK, MessageBoxImage.Error);
        // Handled keeps the app alive after UI errors, so recording continues. Errors on non-UI
        // threads still terminate the process through AppDomain.UnhandledException.
        e.Handled = true;
    }
}
