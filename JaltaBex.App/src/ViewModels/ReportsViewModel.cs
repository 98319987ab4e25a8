using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using JaltaBex.App.Access;
using JaltaBex.App.Tour;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Página de relatórios: filtros comuns, abas com o relatório de cada natureza
/// (transcrição e por spot), a exportação do relatório e o envio por FTP.
/// </summary>
public partial class ReportsViewModel(
    ReportService reports,
    InputService inputs,
    ScheduleService schedule,
    SettingsService settings,
    ReportPublisher publisher,
    ReportPublishSettingsService publishSettings,
    TranscriptReportViewModel transcript,
    SpotReportViewModel bySpot) : ObservableObject, IPageLoad, ITourHost
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private bool _loadingFtp;
    // Enquanto há um envio correndo, o botão Cancelar o aborta (propaga OperationCanceledException).
    private CancellationTokenSource? _publishCts;

    public ReportFilterViewModel Filter { get; } = new(inputs, schedule);

    public TranscriptReportViewModel Transcript { get; } = transcript;

    public SpotReportViewModel BySpot { get; } = bySpot;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _lastReportPath;
    [ObservableProperty] private string? _lastReportName;
    [ObservableProperty] private int _selectedTab;

    /// <summary>
    /// Backup da aba selecionada antes de uma rota de tour a fazer a troca automática
    /// (ex.: "aba-spot"/"aba-transcricao" abrem abas que não são a inicial). Preenchido
    /// na primeira troca e restaurado em <see cref="EndTour"/> — o usuário volta à aba
    /// em que estava.
    /// </summary>
    private int? _tabBeforeTour;

    public bool CanRunTourActions => true;

    public Task RunTourActionAsync(string action)
    {
        // ??= records only the first tab seen during a tour. Later tour actions switch tabs
        // without overwriting it, so EndTour returns to the tab the user had before the tour
        // started.
        _tabBeforeTour ??= SelectedTab;
        SelectedTab = action switch
        {
            "aba-spot" => 1,
            "aba-transcricao" => 2,
            _ => 0,
        };
        return Task.CompletedTask;
    }

    public void EndTour()
    {
        if (_tabBeforeTour is { } tab)
        {
            SelectedTab = tab;
        }

        // This is cleared even when no tab was recorded, so the next tour starts by saving a fresh
        // tab.
        _tabBeforeTour = null;
    }

    public async Task LoadAsync()
    {
        await Filter.LoadAsync();
        await Transcript.LoadAsync();
        await BySpot.LoadAsync();
        // FtpConfigExpanded nasce false; a 1ª carga da página o colapsa se já
        // há configuração gravada (vazia → expande)
        await LoadFtpAsync();
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        Error = null;
        PublishedUrl = null;
        PublishedIndexUrl = null;

        var validation = Filter.TryGetPeriod(out var start, out var end);
        if (validation != null)
        {
            Error = validation;
            return;
        }

        var request = new ReportRequest(start, end, Filter.InputId, Filter.Advertiser);

        IsBusy = true;
        try
        {
            // With FTP enabled, the report is published instead of being exported locally. Nothing
            // is written under ExportsRoot in that path.
            if (FtpEnabled)
            {
                await PublishAsync(request);
                return;
            }

            var appSettings = await settings.GetAsync();
            // Local exports always go to a "Relatorios" subfolder of the configured exports root.
            var root = Path.Combine(appSettings.ExportsRoot, "Relatorios");
            var path = await reports.ExportAsync(request, root);
            LastReportPath = path;
            LastReportName = Path.GetFileName(path);
            // The report opens right after it is exported. Open does nothing if the file is gone.
            Open();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Open()
    {
        if (LastReportPath != null && File.Exists(LastReportPath))
        {
            Process.Start(new ProcessStartInfo(LastReportPath) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (LastReportPath != null && File.Exists(LastReportPath))
        {
            // The path is quoted so that /select still highlights the file when the path contains
            // spaces.
            Process.Start("explorer.exe", $"/select,\"{LastReportPath}\"");
        }
    }

    // ── Publicar por FTP ──
    public IReadOnlyList<Option<RemoteProtocol>> Protocols { get; } =
    [
        new(RemoteProtocol.Ftps, "FTPS — FTP com criptografia (recomendado)"),
        new(RemoteProtocol.Sftp, "SFTP — via SSH"),
        new(RemoteProtocol.Ftp, "FTP — sem criptografia"),
    ];

    private ReportPublishSettings _ftp = new();
    [ObservableProperty] private bool _ftpEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlainFtp))]
    private Option<RemoteProtocol>? _selectedProtocol;
    [ObservableProperty] private string _ftpHost = "";
    [ObservableProperty] private string _ftpPort = "21";
    [ObservableProperty] private string _ftpUser = "";
    [ObservableProperty] private string _ftpFolder = "/";
    [ObservableProperty] private string _ftpWebUrl = "";
    [ObservableProperty] private string _ftpRetentionDays = "30";
    [ObservableProperty] private bool _hasStoredPassword;
    [ObservableProperty] private string? _ftpStatus;
    [ObservableProperty] private bool _ftpStatusIsError;
    [ObservableProperty] private bool _isTestingFtp;

    // ── Relatório automático (ligado nas configurações do FTP) ──
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoHint))]
    private bool _autoEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AutoHint))]
    private string _autoTime = ReportPublishSettings.DefaultAutoTime.ToString("HH:mm");
    [ObservableProperty] private string? _autoStatus;
    [ObservableProperty] private bool _autoStatusIsError;

    // A configuração do FTP + relatório automático fica numa seção recolhível:
    // já configurada, nasce fechada; sem destino ainda, fica aberta para configurar.
    [ObservableProperty] private bool _ftpConfigExpanded;

    // ── Andamento e resultado do envio ──
    [ObservableProperty] private bool _isPublishing;
    [ObservableProperty] private string _publishStage = "";
    [ObservableProperty] private double _publishPercent;
    [ObservableProperty] private string? _publishedUrl;
    [ObservableProperty] private string? _publishedIndexUrl;
    [ObservableProperty] private string? _publishSummary;

    partial void OnFtpEnabledChanged(bool value)
    {
        if (!_loadingFtp)
        {
            // The enabled flag is saved as soon as it is toggled, separately from Save. The task
            // is not awaited, so the UI is not blocked.
            _ = publishSettings.SetEnabledAsync(value);
        }
    }

    partial void OnSelectedProtocolChanged(Option<RemoteProtocol>? oldValue, Option<RemoteProtocol>? newValue)
    {
        // A null old value means the first assignment, and a null new value means no selection.
        // Neither has a default port to compare against.
        if (_loadingFtp || oldValue == null || newValue == null)
        {
            return;
        }
        // Porta ainda no padrão do protocolo anterior → passa para o padrão do novo
        if (FtpPort.Trim() == ReportPublishSettings.DefaultPort(oldValue.Value).ToString())
        {
            FtpPort = ReportPublishSettings.DefaultPort(newValue.Value).ToString();
        }
    }

    public string? AutoHint
    {
        get
        {
            var t = TryParseTime(AutoTime);
            if (t == null)
            {
                return "Horário inválido. Use HH:mm, ex.: 23:59.";
            }
            // Worked example: with AutoTime 23:30 and a 15-minute grace, the hint says the report
            // goes out at 23:45. TimeOnly.Add wraps past midnight, so 23:50 plus 15 minutes shows
            // 00:05.
            var grace = ReportSchedule.Grace.TotalMinutes;
            return $"Ex.: o de hoje cobre de ontem {t:HH:mm} até hoje {t:HH:mm}, " +
                $"todas as entradas e anunciantes. Sai {grace:0} min depois " +
                $"(às {t.Value.Add(ReportSchedule.Grace):HH:mm}), para dar tempo de " +
                $"auditar os últimos spots. Com o PC desligado nessa hora, sai " +
                $"quando o programa abrir.";
        }
    }

    private static TimeOnly? TryParseTime(string text) =>
        TimeOnly.TryParseExact(text.Trim(), ["H:mm", "HH:mm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    private void RefreshAutoStatus()
    {
        if (!_ftp.AutoEnabled)
        {
            AutoStatus = null;
            AutoStatusIsError = false;
            return;
        }
        var now = DateTime.Now;
        var next = ReportSchedule.NextRunLocal(now, _ftp.AutoTime, _ftp.AutoLastCycleEndLocal);
        // A next run at or before the current time is overdue, so it is shown as happening at the
        // next check instead of at a past hour.
        var when = next <= now ? "agora (na próxima verificação)"
            : next.Date == now.Date ? $"hoje às {next:HH:mm}"
            : $"{next:dd/MM} às {next:HH:mm}";
        var last = _ftp.AutoLastCycleEndLocal is { } e
            ? $"Último ciclo enviado: até {e:dd/MM/yyyy HH:mm}. " : "";
        // A stored error takes priority over the last-cycle and next-run text, which are built but
        // not shown in that case.
        if (_ftp.AutoLastError != null)
        {
            AutoStatus = $"Problema no relatório automático: {_ftp.AutoLastError}";
            AutoStatusIsError = true;
            return;
        }
        AutoStatus = $"{last}Próximo envio: {when}.";
        AutoStatusIsError = false;
    }

    /// <summary>FTP puro: sem criptografia nenhuma (a senha viaja aberta), então a interface
    /// oculta o fingerprint — protocolo sem segurança ninguém precisa autenticar o servidor.</summary>
    public bool IsPlainFtp => SelectedProtocol?.Value == RemoteProtocol.Ftp;

    /// <summary>Senha digitada no formulário. Código-behind esvazia o PasswordBox
    /// (não é bindável) já no LoadFtpAsync e após cada tentativa de salvar/testar
    /// (via <see cref="PasswordCleared"/>).</summary>
    public string FtpPassword { get; set; } = "";

    public event EventHandler? PasswordCleared;

    private async Task LoadFtpAsync()
    {
        // While this flag is set, the change hooks skip their work. Filling in FtpEnabled does not
        // write Enabled back to storage, and setting the protocol does not overwrite the stored
        // port with a default.
        _loadingFtp = true;
        _ftp = await publishSettings.GetAsync();
        FtpEnabled = _ftp.Enabled;
        SelectedProtocol = Protocols.First(p => p.Value == _ftp.Protocol);
        FtpHost = _ftp.Host;
        FtpPort = _ftp.Port.ToString();
        FtpUser = _ftp.Username ?? "";
        FtpFolder = _ftp.RemoteFolder;
        FtpWebUrl = _ftp.WebBaseUrl ?? "";
        FtpRetentionDays = _ftp.RetentionDays.ToString();
        // The FTP section starts expanded only when no host is stored yet, so a configured
        // destination opens collapsed.
        FtpConfigExpanded = string.IsNullOrWhiteSpace(_ftp.Host);
        AutoEnabled = _ftp.AutoEnabled;
        AutoTime = _ftp.AutoTime.ToString("HH:mm");
        RefreshAutoStatus();
        HasStoredPassword = _ftp.ProtectedPassword != null;
        FtpPassword = "";
        // The PasswordBox cannot be bound. The code-behind listens to this event to clear the
        // visible field whenever FtpPassword is reset.
        PasswordCleared?.Invoke(this, EventArgs.Empty);
        if (_ftp.LastPublishUtc is { } last)
        {
            FtpStatus = $"Último envio: {last.ToLocalTime():dd/MM/yyyy HH:mm}" +
                (_ftp.LastPublishUrl is { } url ? $" · {url}" : "");
            FtpStatusIsError = false;
        }
        _loadingFtp = false;
    }

    /// <summary>
    /// Monta e valida, a partir do formulário, as configurações do envio (FTP e
    /// relatório automático). Devolve null, com a mensagem no status, se inválido.
    /// </summary>
    private ReportPublishSettings? FtpForm()
    {
        if (!int.TryParse(FtpPort.Trim(), out var port) ||
            !int.TryParse(FtpRetentionDays.Trim(), out var retentionDays))
        {
            FtpStatus = "Porta e dias no servidor devem ser números.";
            FtpStatusIsError = true;
            return null;
        }
        var autoTime = TryParseTime(AutoTime);
        if (autoTime == null)
        {
            FtpStatus = "Horário do relatório automático inválido. Use HH:mm, ex.: 23:59.";
            FtpStatusIsError = true;
            return null;
        }
        var form = new ReportPublishSettings
        {
            Enabled = FtpEnabled,
            Protocol = SelectedProtocol?.Value ?? RemoteProtocol.Ftps,
            Host = FtpHost,
            Port = port,
            Username = FtpUser,
            RemoteFolder = FtpFolder,
            WebBaseUrl = FtpWebUrl,
            RetentionDays = retentionDays,
            AutoEnabled = AutoEnabled,
            AutoTime = autoTime.Value,
            ProtectedPassword = _ftp.ProtectedPassword, // a senha já guardada; a nova vai à parte no SaveAsync
        };
        // Normalization runs before the fingerprint comparison and before validation, so both see
        // the same host and port that will be saved.
        ReportPublishSettingsService.Normalize(form);
        // Mesmo endereço/porta/protocolo → o fingerprint já confirmado continua valendo
        // (senão cada "Apenas salvar"/"Testar servidor" pediria a confirmação de novo).
        if (form.Host == _ftp.Host && form.Port == _ftp.Port && form.Protocol == _ftp.Protocol)
        {
            form.TrustedFingerprint = _ftp.TrustedFingerprint;
        }
        var issues = ReportPublishSettingsService.Validate(form);
        if (issues.Count > 0)
        {
            FtpStatus = string.Join(Environment.NewLine, issues);
            FtpStatusIsError = true;
            return null;
        }
        return form;
    }

    /// <summary>A senha digitada agora, ou, se o campo estiver vazio, a já guardada.</summary>
    private string? CurrentPassword() => FtpPassword.Length > 0
        ? FtpPassword
        : SecretProtector.Unprotect(_ftp.ProtectedPassword);

    /// <summary>Guarda o formulário como configuração. Devolve false, com a mensagem no
    /// status, se inválido — do formulário (HHmm/porta/dias) ou de outra rejeição da própria
    /// SaveAsync; tudo antes de gravar qualquer coisa, então um erro aborta o salvamento
    /// por inteiro.</summary>
    private async Task<bool> SaveFtpCoreAsync()
    {
        var form = FtpForm();
        if (form == null)
        {
            return false;
        }
        try
        {
            _ftp = await publishSettings.SaveAsync(form, FtpPassword.Length > 0 ? FtpPassword : null);
            HasStoredPassword = _ftp.ProtectedPassword != null;
            RefreshAutoStatus();
            FtpPassword = "";
            PasswordCleared?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (ArgumentException ex)
        {
            FtpStatus = ex.Message;
            FtpStatusIsError = true;
            return false;
        }
    }

    /// <summary>Salva as configurações do envio, sem gerar relatório.</summary>
    [RelayCommand]
    private async Task SaveFtpAsync()
    {
        // Saving and testing both check the "relatorios.configurar" permission before touching the
        // form.
        if (!AccessUi.Allow("relatorios.configurar", "Salvar o envio por FTP e o relatório automático"))
        {
            return;
        }
        if (await SaveFtpCoreAsync())
        {
            FtpStatus = "Configuração do envio salva.";
            FtpStatusIsError = false;
        }
    }

    /// <summary>Testa a conexão com os valores do formulário, sem depender de "Salvar".</summary>
    [RelayCommand]
    private async Task TestFtpAsync()
    {
        if (!AccessUi.Allow("relatorios.configurar", "Testar a conexão do FTP"))
        {
            return;
        }
        var form = FtpForm();
        if (form == null)
        {
            return;
        }
        IsTestingFtp = true;
        FtpStatus = "Conectando…";
        FtpStatusIsError = false;
        try
        {
            var msg = await WithTrustAsync(form, () =>
                publisher.TestAsync(form, CurrentPassword()!, CancellationToken.None));
            if (msg != null)
            {
                FtpStatus = msg;
                FtpStatusIsError = false;
            }
        }
        catch (Exception ex) when (ex is RemoteException or IOException)
        {
            FtpStatus = ex.Message;
            FtpStatusIsError = true;
        }
        finally
        {
            IsTestingFtp = false;
        }
    }


    /// <summary>
    /// Confiança de primeiro acesso num servidor FTP/SFTP desconhecido: se a chamada falhar
    /// porque a impressão digital do certificado/chave não bate com nenhum já confirmado,
    /// mostra a impressão digital ao usuário e, se ele confirmar, salva a configuração e
    /// a confiança (fingerprint), e roda a chamada uma segunda vez.
    /// O mesmo caminho serve para "Testar conexão" e para o envio do relatório.
    /// </summary>
    private async Task<T?> WithTrustAsync<T>(ReportPublishSettings form,
        Func<Task<T?>> action) where T : class
    {
        try
        {
            return await action();
        }
        catch (RemoteTrustException trust)
        {
            var answer = System.Windows.MessageBox.Show(
                $"{trust.Description}\n\n" +
                $"Servidor: {form.Host}:{form.Port}\n" +
                $"Impressão digital: {trust.Fingerprint}\n\n" +
                "Confiar neste servidor? Daqui em diante só ele será aceito neste " +
                "endereço (a configuração do envio será salva).",
                "Confirmar servidor", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No);
            if (answer != System.Windows.MessageBoxResult.Yes)
            {
                FtpStatus = "Servidor não confirmado: nada foi enviado.";
                FtpStatusIsError = true;
                return null;
            }
            // The password is read before SaveFtpCoreAsync runs, because a successful save empties
            // FtpPassword; reading it afterwards would fall back to the stored secret and lose a
            // newly typed one.
            var password = CurrentPassword(); // SaveFtpCoreAsync esvazia o campo — captura antes
            // "Testar conexão" pode ser a primeira ação, ainda sem nada salvo: grava o
            // formulário antes de confiar no certificado/chave, porque TrustAsync grava na
            // linha do banco — sem isso a descoberta viraria um Update sem destino correspondente.
            if (!await SaveFtpCoreAsync())
            {
                return null;
            }
            // TrustAsync runs only after the form has been saved, so the fingerprint lands on a
            // settings row that already holds this host, port and protocol. If the save fails, the
            // fingerprint is never trusted and the caller gets null, the same as when the user
            // declines.
            await publishSettings.TrustAsync(trust.Fingerprint);
            // Recarrega: SaveAsync/TrustAsync gravaram em outra instância (repositórios
            // sempre entregam uma entidade nova para salvar) — o fingerprint só pertence
            // à instância daqui depois desta releitura do banco
            _ftp = await publishSettings.GetAsync();
            // The retry uses the same form object as the first attempt. Setting the fingerprint
            // here lets the second call pass the check that just failed, without rebuilding the
            // form.
            form.TrustedFingerprint = trust.Fingerprint;
            // The retry runs with the password captured above. The finally block empties the field
            // again, so the typed password never stays in the view model after the retry.
            FtpPassword = password ?? ""; // a nova tentativa usa a mesma senha
            try
            {
                return await action();
            }
            finally
            {
                FtpPassword = "";
            }
        }
    }

    /// <summary>Salva o formulário do FTP e envia o relatório com a configuração gravada —
    /// sem depender de a pessoa ter clicado antes em "Salvar" ou "Testar".</summary>
    private async Task PublishAsync(ReportRequest request)
    {
        // The form is saved first, so the publisher works from the stored configuration and the
        // stored password, not from unsaved fields.
        if (!await SaveFtpCoreAsync())
        {
            // The save reported its reason in FtpStatus. It is copied to Error so the message also
            // shows where report errors appear.
            Error = FtpStatus;
            // A falha pode estar na configuração mesmo — volta aberto para o
            // usuário ver o motivo e corrigir, sem precisar clicar em nada
            FtpConfigExpanded = true;
            return;
        }

        // A new token source is created for each publish and disposed in finally. CancelPublish
        // does nothing once this field is back to null.
        _publishCts = new CancellationTokenSource();
        IsPublishing = true;
        PublishSummary = null;
        var progress = new Progress<PublishProgress>(p =>
        {
            PublishStage = p.Total > 0 ? $"{p.Stage} · {p.Done} de {p.Total}" : p.Stage;
            // The fraction is between 0 and 1. For example, 3 done out of 12 gives 0.25. A zero
            // total gives 0, so there is no division by zero.
            PublishPercent = p.Total > 0 ? (double)p.Done / p.Total : 0;
        });
        try
        {
            // Here the saved settings, not the form, are passed, because that is the configuration
            // the publisher sends with.
            var result = await WithTrustAsync(_ftp,
                () => publisher.PublishAsync(request, progress, _publishCts.Token));
            // A null result means the server was not confirmed or the save failed. WithTrustAsync
            // has already set the status.
            if (result == null)
            {
                return;
            }
            // After a publish, the local path is cleared so Open and OpenFolder cannot act on an
            // earlier export.
            LastReportPath = null;
            LastReportName = null;
            PublishedUrl = result.Url;
            PublishedIndexUrl = result.IndexUrl;

            PublishSummary =
                $"Enviado: {result.Package.AudioFiles.Count} trecho(s) de áudio, " +
                $"{result.Bytes / 1_048_576.0:N1} MB, para {result.RemoteFolder}." +
                (result.Package.ClipFailures > 0
                    ? $" {result.Package.ClipFailures} trecho(s) sem áudio (gravação não disponível)."
                    : "") +
                (result.DeletedOld.Count > 0
                    ? $" {result.DeletedOld.Count} relatório(s) antigo(s) apagado(s) do servidor." : "") +
                (result.IndexError == null
                    ? " Índice dos relatórios atualizado."
                    : $" O índice dos relatórios não foi atualizado: {result.IndexError}") +
                (result.Url == null
                    ? " Informe o endereço web para o programa montar o link." : "");
            FtpStatus = $"Último envio: {DateTime.Now:dd/MM/yyyy HH:mm}";
            FtpStatusIsError = false;
        }
        catch (OperationCanceledException)
        {
            // Files uploaded before cancellation stay on the server. Without index.html they are
            // not listed as a report.
            Error = "Envio cancelado. O que já subiu fica no servidor sem o index.html (não aparece como relatório).";
        }
        catch (Exception ex) when (ex is RemoteException or IOException or UnauthorizedAccessException)
        {
            Error = $"Não foi possível enviar o relatório: {ex.Message}";
        }
        finally
        {
            IsPublishing = false;
            _publishCts.Dispose();
            _publishCts = null;
        }
    }

    [RelayCommand]
    private void CancelPublish() => _publishCts?.Cancel();

    [RelayCommand]
    private void CopyLink()
    {
        if (PublishedUrl == null)
        {
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(PublishedUrl);
        }
        // COMException cobre CLIPBRD_E_* (ex.: outro app segurando o clipboard)
        catch (System.Runtime.InteropServices.COMException)
        {
            // If the clipboard is busy, the copy is skipped quietly and the summary keeps its old
            // text.
            return;
        }
        PublishSummary = $"Link copiado. {PublishSummary}";
    }

    [RelayCommand]
    private void OpenIndex()
    {
        if (PublishedIndexUrl != null)
        {
            Process.Start(new ProcessStartInfo(PublishedIndexUrl) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenLink()
    {
        if (PublishedUrl != null)
        {
            Process.Start(new ProcessStartInfo(PublishedUrl) { UseShellExecute = true });
        }
    }
}
