/*
 * Loads the SMS failure-alert settings and the per-input alert configuration into editable
 * properties, validates and saves them, sends a test SMS, and lists the alert events of a chosen
 * period. LoadAsync raises the _loading flag while it fills properties, so the change hooks at the
 * end of the class, which all call Touch, do not mark the screen dirty. Saving passes through
 * BuildSettings, which turns the text fields into settings or throws a FormatException whose
 * message becomes Error. Change notifications from the alert service restart a one-second timer,
 * and its tick reloads the event grid.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using JaltaBex.App.Access;
using JaltaBex.App.Licensing;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching.Alerts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// "Falhas e alertas" screen: who receives the SMS failure alert, how long a
/// silence is tolerated, recovery and reminder messages, which inputs are
/// watched, and the failures of the chosen period.
/// </summary>
public partial class AlertsViewModel : ObservableObject, IPageLoad
{
    private readonly AlertService _alerts;
    private readonly InputService _inputs;
    private readonly FailureAlertService _service;
    private readonly LicenseService _license;
    /// <summary>
    /// Debounce timer: every Changed event restarts it, so a burst of changes within one second
    /// causes a single reload of the events.
    /// </summary>
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// True only while LoadAsync copies stored values into the properties; Touch and
    /// OnSelectedPeriodChanged check it to ignore those assignments.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _name1 = "";

    [ObservableProperty]
    private string _phone1 = "";

    [ObservableProperty]
    private string _name2 = "";

    [ObservableProperty]
    private string _phone2 = "";

    [ObservableProperty]
    private string _tolerance = "60";

    [ObservableProperty]
    private bool _notifyRecovery = true;

    [ObservableProperty]
    private bool _repeat = true;

    [ObservableProperty]
    private string _repeatMinutes = "30";

    public ObservableCollection<AlertInputRowViewModel> Inputs { get; } = new();

    public ObservableCollection<AlertEventRowViewModel> Events { get; } = new();

    /// <summary>
    /// Each value is a day count that includes today; LoadEventsAsync turns it into the start of
    /// the query window.
    /// </summary>
    public IReadOnlyList<Option<int>> Periods { get; } = new[]
    {
        new Option<int>(1, "Hoje"),
        new Option<int>(7, "7 dias"),
        new Option<int>(30, "30 dias"),
        new Option<int>(90, "90 dias"),
    };

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _licenseWarning;
    [ObservableProperty] private string _eventsSummary = "";

    /// <summary>The SMS queue's last failure.</summary>
    [ObservableProperty] private string? _sendProblem;
    [ObservableProperty] private Option<int> _selectedPeriod;

    public AlertsViewModel(
        AlertService alerts,
        InputService inputs,
        FailureAlertService service,
        LicenseService license)
    {
        _alerts = alerts;
        _inputs = inputs;
        _service = service;
        _license = license;

        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refresh.Tick += async (_, _) =>
        {
            // Stopping first makes each restart of the timer fire exactly one reload.
            _refresh.Stop();
            await LoadEventsAsync();
        };
        // The handler is marshalled onto the UI dispatcher before the timer is touched; if there
        // is no current Application, nothing is scheduled.
        _alerts.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            _refresh.Stop();
            _refresh.Start();
        });
    }

    private void Touch()
    {
        // Assignments made by LoadAsync must not count as user edits.
        if (_loading) return;
        IsDirty = true;
        Message = null;
    }

    public async Task LoadAsync()
    {
        _loading = true;

        var s = await _alerts.GetSettingsAsync();
        Enabled = s.Enabled;
        Name1 = s.Name1;
        Phone1 = s.Phone1;
        Name2 = s.Name2;
        Phone2 = s.Phone2;
        Tolerance = s.NoSignalToleranceSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        NotifyRecovery = s.NotifyRecovery;
        // A stored RepeatMinutes of 0 means reminders are off; the box then shows 30 so turning
        // them on starts from a valid value.
        Repeat = s.RepeatMinutes > 0;
        RepeatMinutes = (s.RepeatMinutes > 0 ? s.RepeatMinutes : 30)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Keyed by input id so each active input can find its saved configuration; inputs without
        // one get null from GetValueOrDefault.
        var configs = (await _alerts.GetInputsAsync()).ToDictionary(c => c.AudioInputId);

        Inputs.Clear();
        // Only active inputs become rows, so only their configurations are sent back by SaveAsync.
        foreach (var input in (await _inputs.GetAllAsync()).Where(i => i.IsActive))
        {
            Inputs.Add(new AlertInputRowViewModel(input, configs.GetValueOrDefault(input.Id), Touch));
        }

        // Keeps the user's period across reloads; the first load selects the 7-day option.
        SelectedPeriod ??= Periods[1];
        LicenseWarning = _license.Status.IsLicensed
            ? null
            : "O alerta por SMS faz parte da licença. Sem licença válida, as falhas aparecem na "
              + "grade, mas nenhum SMS é enviado.";

        // Reset after all assignments so the freshly loaded screen starts clean.
        IsDirty = false;
        Error = null;
        _loading = false;

        // Runs after _loading is cleared, using the period chosen above.
        await LoadEventsAsync();
    }

    private async Task LoadEventsAsync()
    {
        var now = DateTime.UtcNow;
        var days = SelectedPeriod?.Value ?? 7;
        // Window starts at local midnight of the first day, then converts to UTC: with 7 days it
        // is midnight six days ago, with 1 it is midnight today.
        var from = DateTime.Today.AddDays(1 - days).ToUniversalTime();
        // The end is one minute past now, which includes events stamped at this instant.
        var rows = await _alerts.GetEventsAsync(from, now.AddMinutes(1));

        Events.Clear();
        foreach (var e in rows) Events.Add(new AlertEventRowViewModel(e, now));

        // An open NoSignal event, one with no end time, counts as a failure still in progress.
        var active = rows.Count(e => e.EndedUtc is null && e.Kind == AlertKind.NoSignal);
        var noSignal = rows.Count(e => e.Kind == AlertKind.NoSignal);
        // The "no failures" text needs an empty list; rows of other kinds alone give "0 falha(s)
        // no período".
        EventsSummary = noSignal == 0 && rows.Count == 0
            ? "Nenhuma falha no período."
            : $"{noSignal} falha(s) no período" + (active > 0 ? $" · {active} em andamento" : "");
        // Copies the queue's last failure text on every reload, so the refresh timer and a test
        // send both update it.
        SendProblem = _service.SendProblem;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Stops here when the current user lacks the "alertas.editar" permission.
        if (!AccessUi.Allow("alertas.editar", "Salvar o alerta de falha")) return;
        Error = Message = null;
        try
        {
            var settings = BuildSettings();
            var inputs = Inputs.Select(i => i.ToEntity()).ToList();
            await _alerts.SaveAsync(settings, inputs);

            IsDirty = false;
            // The recipient count comes from the settings just saved, not from the text boxes.
            Message = settings.Enabled
                ? $"Salvo. Alerta ligado: SMS para {settings.Recipients().Count()} número(s) "
                  + $"após {settings.NoSignalToleranceSeconds} s sem sinal."
                : "Salvo. Alerta por SMS desligado.";
        }
        catch (FormatException ex)
        {
            Error = ex.Message;
        }
    }

    private AlertSettings BuildSettings()
    {
        // Blank text means no recipient and yields ""; anything else must normalise or the save
        // fails, and the stored form is the formatted number.
        string Phone(string text, string who)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            var normalised = SmsText.NormalizePhone(text);
            if (normalised is null)
                throw new FormatException(
                    $"Celular do {who} inválido: use DDD + número de celular, ex.: (11) 98888-7777.");
            return SmsText.FormatPhone(normalised);
        }

        var p1 = Phone(Phone1, "responsável 1");
        var p2 = Phone(Phone2, "responsável 2");

        if (Enabled && p1.Length == 0 && p2.Length == 0)
            throw new FormatException("Para ligar o alerta, informe pelo menos um celular.");
        // The comparison runs on formatted numbers, so two spellings of the same phone are caught;
        // two blanks pass.
        if (p1.Length > 0 && p1 == p2)
            throw new FormatException("Os dois celulares são iguais.");

        // For example "5" or "abc" is rejected, "60" is accepted; the bounds are inclusive.
        if (!int.TryParse(Tolerance, out var tol) || tol is < 10 or > 3600)
            throw new FormatException("A tolerância deve ficar entre 10 e 3600 segundos.");

        // Stays 0 when reminders are off, which is how a disabled repeat is stored.
        var repeat = 0;
        if (Repeat)
        {
            // 0 disables repeats, so the value only matters while they are on.
            if (!int.TryParse(RepeatMinutes, out repeat) || repeat is < 5 or > 1440)
                throw new FormatException("O lembrete deve ficar entre 5 e 1440 minutos.");
        }

        return new AlertSettings
        {
            Enabled = Enabled,
            Name1 = Name1.Trim(),
            Phone1 = p1,
            Name2 = Name2.Trim(),
            Phone2 = p2,
            NoSignalToleranceSeconds = tol,
            NotifyRecovery = NotifyRecovery,
            RepeatMinutes = repeat,
        };
    }

    /// <summary>
    /// Sends one SMS to the saved recipients. Saved configuration only — a
    /// dirty screen cannot be tested, because the message that would go out is
    /// the one described on this screen.
    /// </summary>
    [RelayCommand]
    private async Task SendTestAsync()
    {
        if (!AccessUi.Allow("alertas.editar", "Enviar SMS de teste")) return;
        Error = Message = null;
        // A test uses only the saved configuration, so unsaved edits block it.
        if (IsDirty)
        {
            Error = "Salve a configuração antes de testar.";
            return;
        }

        IsBusy = true;
        try
        {
            await _service.SendTestAsync();
            Message = "SMS de teste enviado. Acompanhe a entrega na grade abaixo (atualiza sozinha).";
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Reloads even after a failed send, so the grid and SendProblem show the outcome.
            await LoadEventsAsync();
        }
    }

    /// <summary>Reloads the recent-failure grid. Also refreshes the queue
    /// status, so the result of a test appears without reopening the screen.</summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadEventsAsync();
}

partial class AlertsViewModel
{
    /// <summary>
    /// Each editable field funnels through Touch, which ignores changes made while loading.
    /// </summary>
    partial void OnEnabledChanged(bool value) => Touch();
    partial void OnName1Changed(string value) => Touch();
    partial void OnPhone1Changed(string value) => Touch();
    partial void OnName2Changed(string value) => Touch();
    partial void OnPhone2Changed(string value) => Touch();
    partial void OnToleranceChanged(string value) => Touch();
    partial void OnNotifyRecoveryChanged(bool value) => Touch();
    partial void OnRepeatChanged(bool value) => Touch();
    partial void OnRepeatMinutesChanged(string value) => Touch();

    partial void OnSelectedPeriodChanged(Option<int> value)
    {
        // Not awaited; a period change made while loading is picked up by LoadAsync's own final
        // reload.
        if (!_loading) _ = LoadEventsAsync();
    }
}
