/*
 * Drives the live recording screen. It builds one card per active input, pairs each card with its
 * running recorder if there is one, and shows the latest audit results. A 50 ms render timer keeps
 * the clock, the cards, the summary and the running/stopped flags current. Events from the
 * recorder manager, schedule, cue service and clock monitor are routed onto the UI dispatcher
 * before they touch bound state. Start and stop commands pass an access check and, when stopping,
 * a confirmation. They then go through SetEnabledAsync, which persists each input's enabled flag
 * and reloads its recorder.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaltaBex.App.Access;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;

namespace JaltaBex.App.ViewModels;

public partial class LiveViewModel : ObservableObject
{
    private readonly RecorderManager _recorders;
    private readonly InputService _inputs;
    private readonly ScheduleService _schedule;
    private readonly PlayerViewModel _player;
    private readonly Navigator _navigator;
    private readonly CueService _cue;

    /// <summary>
    /// Cards is rebuilt wholesale by RebuildAsync, and Recent is refilled by LoadRecentAsync, so
    /// neither keeps items across reloads.
    /// </summary>
    public ObservableCollection<RecorderCardViewModel> Cards { get; } = new();
    public ObservableCollection<AuditRowViewModel> Recent { get; } = new();

    [ObservableProperty] private string _clock = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _anyRunning;
    [ObservableProperty] private bool _anyStopped;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Held as an integer percentage and divided by 100 for the cue service, so 75 becomes 0.75f.
    /// </summary>
    [ObservableProperty] private int _cueVolume;
    [ObservableProperty] private bool _anyCueOn;

    [ObservableProperty] private string? _powerWarning;
    [ObservableProperty] private bool _canFixPower;
    private PowerSettings.State? _power;

    public LiveViewModel(RecorderManager recorders, InputService inputs, ScheduleService schedule,
        PlayerViewModel player, Navigator navigator, CueService cue, ClockMonitor clock)
    {
        // The monitor is assigned before RefreshClock runs, because RefreshClock reads it.
        _clockMonitor = clock;
        // BeginInvoke queues the refresh on the UI dispatcher, so bound properties change on the
        // UI thread whichever thread raises the event.
        _clockMonitor.Changed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(RefreshClock);
        RefreshClock();

        _cue = cue;
        // The generated setter calls OnCueVolumeChanged only when the value differs from the
        // default 0. That call applies the volume and arms the save timer, whose handler is
        // attached below before it can fire.
        CueVolume = UiPreferences.Load().CueVolume;
        // Set explicitly because a saved value of 0 equals the default and would not trigger
        // OnCueVolumeChanged.
        _cue.Volume = CueVolume / 100f;
        _saveVolume.Tick += (_, _) =>
        {
            _saveVolume.Stop();
            // The value is read when the timer fires, so the saved value is the last one set
            // during a drag.
            var v = CueVolume;
            UiPreferences.Update(p => p.CueVolume = v);
        };
        _cue.Changed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(RefreshCue);

        _recorders = recorders;
        _inputs = inputs;
        _schedule = schedule;
        _player = player;
        _navigator = navigator;

        // Any change to the recorder set rebuilds every card, and schedule changes reload only the
        // recent results.
        _recorders.RecordersChanged += (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(async () => await RebuildAsync());
        _schedule.Changed += (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(async () => await LoadRecentAsync());

        // Neither load is awaited, so the constructor returns before any cards or results exist.
        _ = RebuildAsync();
        _ = LoadRecentAsync();

        // Faz o vúmetro parecer contínuo.
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) => Tick();
        timer.Start();

        // Runs once now so the warning appears without waiting for the first one-minute tick.
        RefreshPower();
        var powerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        powerTimer.Tick += (_, _) => RefreshPower();
        powerTimer.Start();
    }

    /// <summary>Lê o plano de energia e decide o alerta e se o botão aparece.</summary>
    private void RefreshPower()
    {
        var state = PowerSettings.Read();
        _power = state;
        // The is > 0 pattern is false for null, so unknown values never enable the button. For
        // example, sleep 0, hibernate null and USB suspend false leave CanFixPower false.
        PowerWarning = state.Warning;
        // O botão age quando o Windows vai parar a gravação.
        CanFixPower = state.SleepAfterSeconds is > 0
            || (state.HibernateAfterSeconds is > 0)
            || state.UsbSelectiveSuspend == true;
    }

    /// <summary>Ajusta o plano de energia para o 24 h (depois de perguntar).</summary>
    [RelayCommand]
    private void FixPower()
    {
        // The dialog defaults to Yes, and any other answer leaves the plan untouched.
        if (System.Windows.MessageBox.Show(
                "Para gravar sem parar, o Auditor de Mídia vai ajustar o plano de energia do Windows, só " +
                "para quando o PC estiver ligado na tomada:\n\n" +
                "• Suspender (espera): Nunca\n" +
                "• Hibernar: Nunca\n" +
                "• Suspensão seletiva de USB (placas de áudio USB): Desativada\n\n" +
                "A tela pode continuar apagando e bloqueando normalmente: isso não para a gravação.\n" +
                "Na bateria nada muda. Fechar a tampa do notebook ou mandar suspender continua suspendendo.\n\n" +
                "Ajustar agora?",
                "Preparar este PC para gravar 24 h",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.Yes)
            != System.Windows.MessageBoxResult.Yes)
            return;

        // Returns an error message, or null when the change succeeded.
        var failure = PowerSettings.PrepareForRecording();
        // Re-reads the plan before reporting, so the warning shown afterwards reflects the new
        // settings.
        RefreshPower();
        if (failure is not null)
            System.Windows.MessageBox.Show(failure, "Energia do Windows",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        else if (PowerWarning is not null) // ajustou na tomada, mas na bateria continua igual
            System.Windows.MessageBox.Show(PowerWarning, "Energia do Windows",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    // ---------- relógio do sistema ----------

    [ObservableProperty] private string? _clockWarning;
    private ClockMonitor? _clockMonitor;

    private void RefreshClock()
    {
        var reading = _clockMonitor?.Latest;
        // A null Latest, meaning no reading yet, fails the property pattern and clears the
        // warning.
        ClockWarning = reading is { IsOff: true }
            ? "O relógio deste PC está " + reading.Describe() +
              " em relação à hora oficial: os horários da auditoria ficam deslocados."
            : null;
    }

    [RelayCommand]
    private async Task FixClockAsync()
    {
        System.Windows.MessageBox.Show(
            "Vou abrir o ajuste de data e hora do Windows.\n\n" +
            "Deixe ligado \"Definir horário automaticamente\" e clique em \"Sincronizar agora\".\n" +
            "O alerta some sozinho quando o relógio estiver certo.",
            "Relógio do PC", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        // UseShellExecute is needed for the shell to resolve the ms-settings URI instead of
        // treating it as an executable path.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("ms-settings:dateandtime") { UseShellExecute = true });

        // O usuário sincroniza no Windows: confere de novo depois de um instante.
        await Task.Delay(TimeSpan.FromSeconds(30));
        // The check is repeated once after 30 seconds, and nothing here retries after that.
        if (_clockMonitor is not null)
            await _clockMonitor.CheckAsync();
    }

    /// <summary>
    /// Debounce timer for saving the cue volume, restarted on every change.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _saveVolume = new()
    { Interval = TimeSpan.FromMilliseconds(600) };

    /// <summary>Arrastar o controle não grava no disco a cada tique: grava uma vez, quieto.</summary>
    partial void OnCueVolumeChanged(int value)
    {
        // Volume is applied at once, but each change restarts the 600 ms timer. Dragging from 40
        // to 70 with moves under 600 ms apart writes only 70, 600 ms after the last move.
        _cue.Volume = value / 100f;
        _saveVolume.Stop();
        _saveVolume.Start();
    }

    [RelayCommand]
    private async Task ListenAsync(AuditRowViewModel row) => await _player.LoadAuditAsync(row.Item);

    [RelayCommand]
    private void OpenAudit() => _navigator.Go("Auditoria");

    private async Task LoadRecentAsync()
    {
        // Asks for at most 8 results and replaces the whole list.
        var items = await _schedule.GetRecentResultsAsync(take: 8);
        Recent.Clear();
        foreach (var item in items)
            Recent.Add(new AuditRowViewModel(item));
    }

    private async Task RebuildAsync()
    {
        // Inactive inputs get no card at all.
        var inputs = (await _inputs.GetAllAsync()).Where(i => i.IsActive).ToList();
        // Keyed by input id, so two recorders on the same input would make ToDictionary throw.
        var running = _recorders.Recorders.ToDictionary(r => r.Input.Id);

        Cards.Clear();
        foreach (var input in inputs)
            Cards.Add(new RecorderCardViewModel(input, running.GetValueOrDefault(input.Id),
                _recorders.SessionEndsAtUtc(input.Id)) { IsCueOn = _cue.IsOn(input.Id) });

        IsEmpty = Cards.Count == 0;
        // Ticks immediately so the summary and flags match the new cards without waiting for the
        // timer.
        Tick();
    }

    [RelayCommand]
    private async Task ToggleAsync(RecorderCardViewModel card)
    {
        // The permission prompt text names the action the click will take, which depends on the
        // card's current state.
        if (!AccessUi.Allow("aovivo.gravar", (card.IsRunning ? "Parar" : "Gravar") + ": " + card.Name))
            return;
        // Only stopping asks for confirmation, with No as the default, and starting proceeds
        // directly.
        if (card.IsRunning && System.Windows.MessageBox.Show(
                $"Parar a gravação de \"{card.Name}\"?\n\nOs horários da grade enquanto ela estiver parada " +
                "serão auditados como \"Sem gravação\". A entrada continua parada até você mandar gravar de " +
                "novo, mesmo se reabrir o programa.",
                "Parar gravação", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
            return;

        // Sends the opposite of the card's current state.
        await SetEnabledAsync([card.InputId], enabled: !card.IsRunning);
    }

    /// <summary>Ouve uma entrada no fone. Liga uma; as outras desligam sozinhas.</summary>
    [RelayCommand]
    private async Task ToggleCueAsync(RecorderCardViewModel card)
    {
        var failure = await _cue.SetAsync(card.InputId, !_cue.IsOn(card.InputId));
        // Cards are resynced even when SetAsync failed, so they match whatever the service now
        // reports.
        RefreshCue();

        if (failure is not null)
            System.Windows.MessageBox.Show(failure, "Escuta (CUE)", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
    }

    private void RefreshCue()
    {
        foreach (var card in Cards)
            card.IsCueOn = _cue.IsOn(card.InputId);
        AnyCueOn = Cards.Any(c => c.IsCueOn);
    }

    [RelayCommand]
    private async Task StopAllAsync()
    {
        if (!AccessUi.Allow("aovivo.gravar", "Parar todas as gravações")) return;
        // Snapshot taken before the dialog, so the count in the prompt is the set that gets
        // stopped.
        var running = Cards.Where(c => c.IsRunning).ToList();
        // With nothing running, the method returns without asking.
        if (running.Count == 0) return;
        if (System.Windows.MessageBox.Show(
                $"Parar a gravação de {running.Count} entrada(s)?\n\n" +
                "Os horários da grade enquanto estiverem paradas serão auditados como \"Sem gravação\".",
                "Parar todas", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
            return;

        await SetEnabledAsync(running.Select(c => c.InputId).ToList(), enabled: false);
    }

    [RelayCommand]
    private async Task StartAllAsync()
    {
        if (!AccessUi.Allow("aovivo.gravar", "Gravar todas")) return;
        // Starting needs no confirmation, and with no stopped cards the list is empty and only
        // IsBusy flips.
        await SetEnabledAsync(Cards.Where(c => !c.IsRunning).Select(c => c.InputId).ToList(), enabled: true);
    }

    /// <summary>
    /// Inputs are handled one by one: persist the enabled flag, then reload that input's recorder.
    /// A non-null reload result is a blocking message. ??= keeps only the first one, so if the
    /// second and third inputs are blocked, only the second's message is shown, while the loop
    /// still processes all ids.
    /// </summary>
    private async Task SetEnabledAsync(IReadOnlyList<int> inputIds, bool enabled)
    {
        IsBusy = true;
        string? blocked = null;
        try
        {
            foreach (var id in inputIds)
            {
                await _inputs.SetEnabledAsync(id, enabled);
                var result = await _recorders.ReloadInputAsync(id);
                blocked ??= result;
            }
        }
        finally
        {
            // Cleared even when a call throws. The exception then propagates and no message is
            // shown.
            IsBusy = false;
        }

        if (blocked is not null)
            System.Windows.MessageBox.Show(blocked, "Licença", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
    }

    private void Tick()
    {
        // Local time, formatted with the invariant culture so the pattern does not vary by locale.
        Clock = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        foreach (var card in Cards)
            card.Refresh();

        // Counts IsActive, not IsRunning, so the summary can differ from the running flags below.
        var active = Cards.Count(c => c.IsActive);
        Summary = $"{active} de {Cards.Count} gravando";

        // With mixed cards both flags are true, and with no cards both are false.
        AnyRunning = Cards.Any(c => c.IsRunning);
        AnyStopped = Cards.Any(c => !c.IsRunning);
    }
}
