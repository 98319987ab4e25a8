using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching.Alerts;

/// <summary>
/// Alerta por SMS quando uma entrada deixa de gravar. O mesmo relógio que
/// registra, confere o que cada gravador está fazendo e, passado o tempo de
/// tolerância, manda o SMS. Quando o sinal volta, registra o fim e manda o
/// "normalizou" — só se a falha tiver virado ocorrência, para não apitar à
/// toa quando a caída durou menos do que a tolerância.
///
/// O estado "DISPONIVEL" por si só não basta: um físico que parou de
/// capturar também aparece assim, então o problema de vídeo também conta.
/// </summary>
public sealed class FailureAlertService : BackgroundService
{
    static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);
    static readonly TimeSpan SendEvery = TimeSpan.FromSeconds(15);
    static readonly TimeSpan TrackEvery = TimeSpan.FromSeconds(30);

    readonly TimeProvider _time;
    readonly AlertService _alerts;
    readonly InputService _inputs;
    readonly ISmsGateway _gateway;
    readonly ISmsConfigSource _configSource;
    readonly Func<IReadOnlyList<RecorderView>> _recorders;
    readonly Func<bool> _licensed;
    readonly ILogger<FailureAlertService> _log;
    readonly AlertTracker _tracker = new();
    readonly Dictionary<int, long> _openEvents = new();
    readonly SemaphoreSlim _sendLock = new(1, 1);
    DateTime _lastSend = DateTime.MinValue;
    DateTime _lastTrack = DateTime.MinValue;

    public FailureAlertService(AlertService alerts, InputService inputs, ISmsGateway gateway,
        ISmsConfigSource configSource, Func<IReadOnlyList<RecorderView>> recorders,
        Func<bool> licensed, ILogger<FailureAlertService> log, TimeProvider? time = null)
    {
        _alerts = alerts;
        _inputs = inputs;
        _gateway = gateway;
        _configSource = configSource;
        _recorders = recorders;
        _licensed = licensed;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Avisa a tela que um aviso (falha detectada ou teste) entrou na fila.</summary>
    public event EventHandler<AlertRaised>? Raised;

    /// <summary>Por que o envio está parado agora (internet, site fora do ar, celular recusado).</summary>
    public string? SendProblem { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await StartupAsync(stoppingToken);
            using var timer = new PeriodicTimer(Tick, _time);
            // A do/while loop runs the first cycle immediately instead of waiting one tick.
            do
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogError(ex, "Falha no ciclo do alerta de falha");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Fim de uma execução anterior não é registro de nada: se o programa
    /// caiu com uma queda aberta, a ocorrência fecha aqui.
    /// </summary>
    public async Task StartupAsync(CancellationToken ct)
    {
        // Events still open from an earlier run are closed with the startup time, not with the
        // time the program actually stopped.
        var now = _time.GetUtcNow().UtcDateTime;
        foreach (var e in await _alerts.GetOpenEventsAsync(ct))
            await _alerts.UpdateEventAsync(e.Id, endedUtc: now, endNote: "Programa fechado", ct: ct);

        // Ocorrências antigas: guardamos um ano na tabela.
        await _alerts.PurgeAsync(now.AddYears(-1), ct);
    }

    /// <summary>Um ciclo: palpita no início de cada queda e reenvia o que está na fila.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        await EvaluateAsync(now, ct);
        // _lastSend starts at MinValue, so the first cycle always sends.
        if (now - _lastSend >= SendEvery)
        {
            _lastSend = now;
            await SendPendingAsync(ct);
        }

        // Consulta em rajadas a cada volta daria no limite por minuto da SMS
        // Dev, e entrega não muda a cada segundo.
        if (now - _lastTrack >= TrackEvery)
        {
            _lastTrack = now;
            await TrackAsync(ct);
        }
    }

    public async Task EvaluateAsync(DateTime nowUtc, CancellationToken ct)
    {
        var settings = await _alerts.GetSettingsAsync(ct);
        var perInput = (await _alerts.GetInputsAsync(ct)).ToDictionary(x => x.AudioInputId);
        var all = (await _inputs.GetAllAsync(ct)).ToDictionary(i => i.Id);
        var views = _recorders().ToDictionary(r => r.InputId);
        var nowLocal = nowUtc.ToLocalTime();

        // As entradas ficam na lista mesmo ao sumirem do serviço, para a
        // ocorrência em curso ser encerrada e o SMS de normalizou ser enviado.
        foreach (var inputId in views.Keys.Union(_openEvents.Keys).ToList())
        {
            all.TryGetValue(inputId, out var input);
            perInput.TryGetValue(inputId, out var cfg);
            // An input missing from the service or inactive is never eligible. An input with no
            // per-input settings row counts as enabled by default.
            var eligible = settings.Enabled && input is { IsActive: true } && (cfg?.Enabled ?? true);
            // Quiet windows reuse the schedule evaluator against local time. An empty list means
            // there is never a quiet period.
            var inQuiet = cfg is { QuietSlots.Count: > 0 } &&
                          RecordingPlan.Evaluate(RecordingMode.Slots, cfg.QuietSlots.Select(s => s.AsSlot()).ToList(),
                                              nowLocal).IsActive;
            var snap = views.TryGetValue(inputId, out var view)
                ? Snapshot(view)
                : new InputSnapshot(inputId, InputHealth.Healthy, null);

            // Reconectando com a ocorrência aberta: ela segue aberta, sem "normalizou" nem alerta novo.
            if (snap.Health == InputHealth.Ignored && eligible && _tracker.IsOpen(inputId)) continue;

            var action = _tracker.Step(snap, nowUtc, settings, eligible, inQuiet);
            if (action is not null)
                await ApplyAsync(action, input?.Name ?? $"Entrada {inputId}", settings, nowUtc, ct);
        }
    }

    /// <summary>
    /// Por que a entrada está (ou não) com problema. Um físico com a captura
    /// parada aparece como DISPONIVEL, por isso o problema de vídeo é
    /// conferido nesse estado.
    /// </summary>
    public static InputSnapshot Snapshot(RecorderView v)
    {
        switch (v.State)
        {
            // Recording is healthy unless there is a video problem, and its start time then comes
            // from the video-problem timestamp.
            case RecorderState.Recording:
                // DISPONÍVEL pode esconder um físico parado: sem captura,
                // nada entra no motor.
                return v.Video == VideoProblem.None
                    ? new InputSnapshot(v.InputId, InputHealth.Healthy, null)
                    : new InputSnapshot(v.InputId, InputHealth.Problem, v.VideoProblemSinceUtc,
                          v.Video switch
                          {
                              VideoProblem.NoVideo => AlertReason.NoImage,
                              VideoProblem.Stalled => AlertReason.Stream,
                              VideoProblem.Black => AlertReason.Black,
                              VideoProblem.Frozen => AlertReason.Frozen,
                              _ => AlertReason.Source
                          });

            case RecorderState.NoSignal:
                return new InputSnapshot(v.InputId, InputHealth.Problem, v.ProblemSinceUtc, AlertReason.Silence);

            case RecorderState.Error:
                return new InputSnapshot(v.InputId, InputHealth.Problem, v.ProblemSinceUtc,
                    v.IsStream ? AlertReason.Stream : AlertReason.Source);

            // Iniciando ou reconectando: não monitorada, como o AlertTracker documenta.
            case RecorderState.Starting:
                return new InputSnapshot(v.InputId, InputHealth.Ignored, null);

            default:
                return new InputSnapshot(v.InputId, InputHealth.Healthy, null);
        }
    }

    /// <summary>
    /// ApplyAsync is the only place where events are opened and closed and where _openEvents is
    /// changed.
    /// </summary>
    async Task ApplyAsync(AlertAction a, string inputName, AlertSettings settings, DateTime nowUtc, CancellationToken ct)
    {
        var machine = Environment.MachineName;
        switch (a.Kind)
        {
            case AlertActionKind.Open:
            {
                var ev = await _alerts.AddEventAsync(new AlertEvent
                {
                    Kind = AlertKind.NoSignal,
                    Reason = a.Reason,
                    AudioInputId = a.InputId,
                    StartedUtc = a.StartedUtc,
                    AlertedUtc = nowUtc
                }, ct);
                // The id is kept so that later reminders and the recovery are attached to the same
                // event.
                _openEvents[a.InputId] = ev.Id;

                var text = SmsText.Alert(inputName, a.Reason, a.StartedUtc.ToLocalTime(), machine);
                await QueueAsync(ev.Id, AlertMessageKind.Alert, text, settings, ct);
                _log.LogWarning("Alerta de falha: {Input} sem sinal ({Reason}) desde {Since:HH:mm:ss}",
                    inputName, a.Reason, a.StartedUtc.ToLocalTime());
                Raised?.Invoke(this, new AlertRaised(inputName, a.Kind,
                    $"{inputName} sem sinal desde {a.StartedUtc.ToLocalTime():HH:mm:ss}."));
                break;
            }
            case AlertActionKind.Remind:
            {
                // A reminder for an input with no tracked event is ignored. This can happen after
                // a restart, because StartupAsync closes every open event and _openEvents starts
                // empty.
                if (_openEvents.TryGetValue(a.InputId, out var eventId))
                {
                    var text = SmsText.Reminder(inputName, a.StartedUtc.ToLocalTime(), nowUtc - a.StartedUtc);
                    await QueueAsync(eventId, AlertMessageKind.Reminder, text, settings, ct);
                    await _alerts.UpdateEventAsync(eventId, lastReminderUtc: nowUtc, ct: ct);
                    _log.LogWarning("Lembrete de falha: {Input} continua sem sinal", inputName);
                }
                break;
            }
            case AlertActionKind.Recover:
            case AlertActionKind.Close:
            {
                // Remove both reads and clears the event id, so a second Recover or Close for
                // the same input does nothing.
                if (_openEvents.Remove(a.InputId, out var eventId))
                {
                    // With no end time from the tracker, the time of this cycle is used as the
                    // end.
                    var ended = a.EndedUtc ?? nowUtc;
                    await _alerts.UpdateEventAsync(eventId, endedUtc: ended, endNote: a.Note, ct: ct);
                    // Close closes the event quietly. A recovery text goes out only when the
                    // tracker asks for one.
                    if (a.Kind == AlertActionKind.Recover && a.SendSms)
                    {
                        var text = SmsText.Recovery(inputName, ended.ToLocalTime(), ended - a.StartedUtc);
                        await QueueAsync(eventId, AlertMessageKind.Recovery, text, settings, ct);
                    }
                    _log.LogInformation("Falha encerrada: {Input} ({Note}) após {Duration}",
                        inputName, a.Note, SmsText.Duration(ended - a.StartedUtc));
                    if (a.Kind == AlertActionKind.Recover)
                        Raised?.Invoke(this, new AlertRaised(inputName, a.Kind,
                            $"{inputName}: sinal de volta às {ended.ToLocalTime():HH:mm:ss}."));
                }
                break;
            }
        }
    }

    async Task QueueAsync(long eventId, AlertMessageKind kind, string text, AlertSettings settings, CancellationToken ct)
    {
        var blocked = !_licensed();
        // When no recipients are configured, no messages are built and nothing is stored.
        var messages = settings.Recipients().Select(r => new AlertMessage
        {
            AlertEventId = eventId,
            Kind = kind,
            RecipientName = r.Name,
            Phone = SmsText.NormalizePhone(r.Phone) ?? r.Phone,
            Text = text,
            CreatedUtc = _time.GetUtcNow().UtcDateTime,
            Status = blocked ? SmsStatus.Failed : SmsStatus.Pending,
            LastError = blocked ? "Sem licença válida: o alerta por SMS faz parte da licença." : null
        }).ToList();
        if (messages.Count == 0) return;

        await _alerts.AddMessagesAsync(messages, ct);
        // Resetting _lastSend to MinValue makes the next RunOnceAsync see at least SendEvery
        // elapsed, so the queue is sent on the very next 2 s tick instead of waiting out the 15 s
        // window. Blocked (unlicensed) messages are stored as Failed, so there is nothing
        // to hurry.
        if (!blocked) _lastSend = DateTime.MinValue; // dispara já no próximo ciclo
    }

    /// <summary>
    /// Teste pela tela. Cria uma ocorrência de teste para o SMS ter a que
    /// estar ligado, enfileira e manda agora, sem esperar o ciclo de 15 s.
    /// </summary>
    public async Task SendTestAsync(CancellationToken ct = default)
    {
        if (!_licensed())
            throw new InvalidOperationException("O alerta por SMS faz parte da licença: ative uma licença para enviar.");

        var settings = await _alerts.GetSettingsAsync(ct);
        // This check runs before the event is created, so a failed test leaves no orphan test
        // event.
        if (!settings.Recipients().Any())
            throw new InvalidOperationException("Informe pelo menos um celular e salve antes de testar.");

        var now = _time.GetUtcNow().UtcDateTime;
        var ev = await _alerts.AddEventAsync(new AlertEvent
        {
            Kind = AlertKind.Test,
            StartedUtc = now,
            AlertedUtc = now,
            EndedUtc = now,
            EndNote = "Teste"
        }, ct);
        await QueueAsync(ev.Id, AlertMessageKind.Test, SmsText.Test(Environment.MachineName), settings, ct);
        // The test sends at once through the shared lock, so it cannot race a cycle that is
        // sending the same queue.
        await SendPendingAsync(ct);
    }

    public async Task SendPendingAsync(CancellationToken ct)
    {
        // O teste pela tela e o ciclo de 2 s passam pela mesma fila: serializa
        // aqui para um SMS não sair duas vezes.
        await _sendLock.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // Expiring first keeps stale alerts out of the pending list, so a message queued long
            // ago while offline is not sent after the fact.
            await _alerts.ExpirePendingAsync(now, ct);
            var pending = await _alerts.GetPendingAsync(now, ct);
            if (pending.Count == 0) return;

            SmsConfig config;
            try
            {
                config = await _configSource.GetAsync(ct) ?? throw new SmsConfigException("A configuração de SMS do site não pôde ser lida: o SMS fica na fila.");
            }
            catch (Exception ex) when (ex is SmsConfigException or HttpRequestException or TaskCanceledException)
            {
                // Site fora do ar ou sem internet: o SMS não se perde, fica na
                // fila e sai quando a conexão voltar.
                SendProblem = ex is SmsConfigException
                    ? ex.Message
                    : "Sem conexão com o site da Calrevik: o SMS será enviado quando a internet voltar.";
                // When the config cannot be fetched, every pending message still gets an attempt
                // and the reason, but none is sent or failed. They stay queued.
                await MarkAttemptAsync(pending, SendProblem, ct);
                return;
            }

            var sent = await _alerts.CountSentSinceAsync(now.AddHours(-24), ct);
            foreach (var m in pending)
            {
                ct.ThrowIfCancellationRequested();
                // The daily limit is a rolling 24 h count taken once before the loop and bumped
                // only on accepted sends. Once it is reached, every remaining message in this
                // batch is failed permanently rather than left pending. For example, with a limit
                // of 50, 49 sent in the last 24 h and three pending, the first is sent and the
                // other two fail.
                if (sent >= config.LimiteDiario)
                {
                    m.Status = SmsStatus.Failed;
                    m.LastError = $"Limite de {config.LimiteDiario} SMS por dia atingido.";
                    m.StatusUtc = now;
                    await _alerts.UpdateMessageAsync(m, ct);
                    continue;
                }

                // Attempts is counted before the call, so a network failure still counts as a try.
                // On that failure the status stays Pending and the message is retried on a later
                // pass.
                m.Attempts++;
                try
                {
                    var result = await _gateway.SendAsync(config, m.Phone, m.Text, $"AM{m.Id}", ct);
                    m.SentUtc = _time.GetUtcNow().UtcDateTime;
                    m.StatusUtc = m.SentUtc;
                    m.ProviderDescription = result.Description;
                    m.ProviderId = result.ProviderId;
                    m.Status = result.Ok ? SmsStatus.Sent : SmsStatus.Error;
                    m.LastError = result.Ok ? null : result.Description ?? "A SMS Dev recusou o envio.";
                    // Only accepted sends count toward the limit; a rejected number does not use
                    // up the quota.
                    if (result.Ok) sent++;
                    // Any answer from the gateway, even a rejection, shows the connection works,
                    // so the offline banner is cleared.
                    SendProblem = null;
                    _log.Log(result.Ok ? LogLevel.Information : LogLevel.Warning,
                        "SMS {Id} para {Phone}: {Result}", m.Id, SmsText.FormatPhone(m.Phone), result.Description);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
                {
                    // Erro de rede ou resposta ilegível: nada se perde, o SMS é
                    // tentado de novo.
                    m.LastError = "Sem conexão com a SMS Dev: tenta de novo em 15 s.";
                    SendProblem = m.LastError;
                    _log.LogWarning(ex, "SMS {Id} não enviado (tentativa {N})", m.Id, m.Attempts);
                }
                await _alerts.UpdateMessageAsync(m, ct);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    async Task MarkAttemptAsync(List<AlertMessage> pending, string problem, CancellationToken ct)
    {
        foreach (var m in pending)
        {
            m.Attempts++;
            m.LastError = problem;
            await _alerts.UpdateMessageAsync(m, ct);
        }
    }

    /// <summary>Anota o estado final de cada SMS enviado no painel da SMS Dev.</summary>
    public async Task TrackAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var tracking = await _alerts.GetTrackingAsync(now, ct);
        if (tracking.Count == 0) return;

        try
        {
            var config = await _configSource.GetAsync(ct) ?? throw new SmsConfigException("A configuração de SMS do site não pôde ser lida: o SMS fica na fila.");
            // Only messages with a provider id are tracked, since the query uses the id the
            // gateway returned when the message was sent.
            var results = await _gateway.StatusAsync(config, tracking.Select(m => m.ProviderId!).ToList(), ct);
            var byId = results.ToDictionary(r => r.ProviderId);
            foreach (var m in tracking)
            {
                // A message is written back only when the provider gives a status that differs
                // from the stored one. The carrier keeps its old value when the provider gives
                // none.
                if (byId.TryGetValue(m.ProviderId!, out var r) && r.Status is { } status && status != m.Status)
                {
                    m.Status = status;
                    m.ProviderDescription = r.Description;
                    m.Carrier = r.Carrier ?? m.Carrier;
                    m.StatusUtc = now;
                    await _alerts.UpdateMessageAsync(m, ct);
                }
            }
        }
        catch (Exception ex) when (ex is SmsConfigException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.LogWarning(ex, "Não foi possível consultar a entrega dos SMS");
        }
    }

    /// <summary>Saldo de SMS da conta, para a tela e para o painel remoto. Null se a SMS Dev não responder.</summary>
    public async Task<int?> BalanceAsync(CancellationToken ct = default)
    {
        try
        {
            var config = await _configSource.GetAsync(ct) ?? throw new SmsConfigException("A configuração de SMS do site não pôde ser lida: o SMS fica na fila.");
            return await _gateway.BalanceAsync(config, ct);
        }
        catch (Exception ex) when (ex is SmsConfigException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _log.LogWarning(ex, "Saldo de SMS indisponível");
            return null;
        }
    }
}
