using System.Collections.Concurrent;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using JaltaBex.Core.Entities;
using JaltaBex.Core;

namespace JaltaBex.Audio;

/// <summary>
/// Owns the set of recorders and keeps it in sync with the database, one recorder per
/// recordable input. A change of the recordings folder triggers a full reload to restart
/// the recorders.
/// </summary>
public sealed class RecorderManager : IHostedService
{
    private readonly InputService _inputs;
    private readonly SettingsService _settings;
    private readonly IRecordingPolicy _policy;
    /// <summary>
    /// The limits last acted on; OnPolicyChanged compares against it to ignore events that change
    /// nothing.
    /// </summary>
    private (int, bool, TimeSpan?) _applied;
    private readonly SegmentQueue _queue;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<int, InputRecorder> _recorders = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string _recordingsRoot = "";
    /// <summary>
    /// Per-input demo session deadline and the token that cancels its pending stop.
    /// </summary>
    private readonly ConcurrentDictionary<int, (DateTime EndsAtUtc, CancellationTokenSource Cts)> _sessions = new();
    private readonly CueService? _cue;
    private readonly VideoSegmentQueue? _videoQueue;

    public RecorderManager(
        InputService inputs,
        SettingsService settings,
        SegmentQueue queue,
        ILoggerFactory loggerFactory,
        StreamSourceService? streamSources = null,
        CueService? cue = null,
        IRecordingPolicy? policy = null,
        VideoSegmentQueue? videoQueue = null)
    {
        _policy = policy ?? UnlimitedRecordingPolicy.Instance;
        _videoQueue = videoQueue;
        _applied = (_policy.MaxInputs, _policy.AutoStart, _policy.SessionLimit);
        _policy.Changed += OnPolicyChanged;
        _cue = cue;
        _inputs = inputs;
        _settings = settings;
        _queue = queue;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<RecorderManager>();
        _settings.Changed += OnSettingsChanged;
        if (streamSources is not null)
            streamSources.Changed += OnStreamSourceChanged;
    }

    /// <summary>Restarts the recorders fed by a source whose settings changed.</summary>
    private void OnStreamSourceChanged(object? sender, int sourceId)
    {
        // The list is copied first because ReloadInputAsync removes and re-adds entries in
        // _recorders.
        foreach (var recorder in _recorders.Values
            .Where(r => r.Input.StreamSourceId == sourceId).ToList())
            ReloadInputAsync(recorder.Input.Id)
                .ContinueWith(t => _log.LogError(t.Exception, "Falha ao reconectar a entrada {Input}", recorder.Input.Name),
                    TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Raised after recorders are added, removed, or reloaded.
    /// </summary>
    public event EventHandler? RecordersChanged;

    /// <summary>Raised when a recorder stopped itself when its session limit ran out.</summary>
    public event EventHandler<AudioInput>? SessionEnded;

    /// <summary>When a recorder's session limit ends it, or null when it records without one.</summary>
    public DateTime? SessionEndsAtUtc(int inputId)
        => _sessions.TryGetValue(inputId, out var s) ? s.EndsAtUtc : null;

    /// <summary>
    /// Snapshot of the active recorders ordered by input <c>SortOrder</c> then id, so non-owner
    /// callers (e.g. the recordings page) can render them in a stable, predictable order.
    /// </summary>
    public IReadOnlyList<InputRecorder> Recorders =>
        _recorders.Values.OrderBy(r => r.Input.SortOrder).ThenBy(r => r.Input.Id).ToList();

    // ----- IHostedService.StartAsync / StopAsync -----
    public Task StartAsync(CancellationToken cancellationToken) =>
        ReloadAllAsync(cancellationToken, opening: true);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try { await StopAllCoreAsync(); }
        finally { _lock.Release(); }
    }

    // ----- Reload entire set (run at startup and when the recordings folder changes) -----
    public async Task ReloadAllAsync(CancellationToken ct = default, bool opening = false)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Captured before stopping everything, so an unlicensed reload can restart only what
            // was already recording.
            var wasRunning = _recorders.Keys.ToHashSet();
            // Updated before the reload so a policy event that arrives during it won't reapply the
            // same limits.
            _applied = (_policy.MaxInputs, _policy.AutoStart, _policy.SessionLimit);
            await StopAllCoreAsync();
            _recordingsRoot = (await _settings.GetAsync(ct)).RecordingsRoot;
            var skipped = 0;
            foreach (var input in await _inputs.GetAllAsync(ct))
            {
                if (!input.ShouldRecord)
                    continue;
                // Without a license, opening the app starts nothing: only the Gravar button does.
                // A reload while the app is open keeps recording what was recording.
                if (!_policy.AutoStart && (opening || !wasRunning.Contains(input.Id)))
                    continue;
                // Inputs beyond the license limit are counted rather than started, in database
                // order.
                if (_recorders.Count >= _policy.MaxInputs) { skipped++; continue; }
                StartCore(input);
            }
            if (skipped > 0)
                _log.LogWarning("{Skipped} entrada(s) ligada(s) não gravam: {Reason}", skipped, _policy.LimitMessage);
            if (opening && !_policy.AutoStart)
                _log.LogInformation("Sem licença: as gravações só começam pelo botão Gravar");
        }
        finally { _lock.Release(); }
        // Raised outside the lock so handlers can call back into this manager without deadlocking.
        RecordersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops the recorder bound to <paramref name="inputId"/> (if any), then starts a new one if
    /// the input still exists and should record. Returns the license's limit message when the
    /// start is denied, otherwise <c>null</c>.
    /// </summary>
    public async Task<string?> ReloadInputAsync(int inputId, CancellationToken ct = default)
    {
        string? blocked = null;
        await _lock.WaitAsync(ct);
        try
        {
            // The session is cancelled before stopping, so its timer cannot fire StopInputAsync on
            // the new recorder.
            if (_recorders.TryRemove(inputId, out var existing))
            {
                EndSession(inputId);
                await existing.StopAsync();
            }
            var input = await _inputs.GetAsync(inputId, ct);
            if (input is not null && input.ShouldRecord)
            {
                // Counted after the old recorder was removed, so reloading a running input never
                // counts against itself.
                if (_recorders.Count >= _policy.MaxInputs)
                {
                    blocked = _policy.LimitMessage;
                }
                else
                {
                    StartCore(input);
                }
            }
            else if (existing is not null)
            {
                // Was recording, now isn't — disabled, excluded from recording, or deleted. The
                // recordings disappearing with no trace is otherwise indistinguishable from a bug.
                var reason = input is null ? "entrada excluída" : !input.IsActive ? "entrada desativada" : "entrada desligada";
                _log.LogWarning("Gravação parada: {Input} ({Reason})", existing.Input.Name, reason);
            }
        }
        finally { _lock.Release(); }
        RecordersChanged?.Invoke(this, EventArgs.Empty);
        return blocked;
    }

    /// <summary>Stops whatever recorder is running for <paramref name="inputId"/>, if any.</summary>
    public async Task StopInputAsync(int inputId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (_recorders.TryRemove(inputId, out var existing))
            {
                EndSession(inputId);
                await existing.StopAsync();
            }
        }
        finally { _lock.Release(); }
        RecordersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Root folder recorders are currently writing into. Empty until the first load.</summary>
    public string? RecordingsRoot => _recordingsRoot;

    private void StartCore(AudioInput input)
    {
        var childLog = _loggerFactory.CreateLogger(typeof(InputRecorder).FullName + "." + input.FolderName);
        // Each recorder gets its own logger category, suffixed with the input's folder name.
        var recorder = new InputRecorder(input, _recordingsRoot, _queue.Writer, childLog, null, _cue, _videoQueue?.Writer);
        _recorders[input.Id] = recorder;
        recorder.Start();
        _log.LogInformation("Gravação iniciada: {Input} em {Root}", input.Name, _recordingsRoot);
        if (_policy.SessionLimit is { } session)
        {
            StartSession(input, session);
            // Notified on every start under a session limit, including restarts from a reload.
            _policy.DemoRecordingStarted();
        }
    }

    /// <summary>After the limit, stops just this input's recording — everything else keeps running.</summary>
    private void StartSession(AudioInput input, TimeSpan limit)
    {
        var cts = new CancellationTokenSource();
        // A new session replaces any entry under this id without cancelling it; callers end the
        // old session first.
        _sessions[input.Id] = (DateTime.UtcNow + limit, cts);
        // Runs on the default scheduler. The stop goes through StopInputAsync, so it waits on the
        // same lock as every other change.
        Task.Delay(limit, cts.Token).ContinueWith(async t =>
        {
            // Cancelled when EndSession ran because the recorder was stopped or reloaded in the
            // meantime.
            if (t.IsCanceled) return;   // the recorder was stopped some other way
            try
            {
                await StopInputAsync(input.Id);
                _log.LogInformation("Demonstração: gravação de {Input} parada após {Minutes} min",
                    input.Name, limit.TotalMinutes);
                SessionEnded?.Invoke(this, input);
            }
            catch (Exception ex) { _log.LogError(ex, "Falha ao parar a gravação de demonstração de {Input}", input.Name); }
        }, TaskScheduler.Default);
    }

    private void EndSession(int inputId)
    {
        if (_sessions.TryRemove(inputId, out var s))
            s.Cts.Cancel();
    }

    /// <summary>The license changed: lower limits take effect at once — recorders over the new
    /// limit stop — and so does a duration limit. A downgrade never restarts what is running.</summary>
    private void OnPolicyChanged(object? sender, EventArgs e)
    {
        var now = (_policy.MaxInputs, _policy.AutoStart, _policy.SessionLimit);
        // Cheap early check without the lock; ApplyPolicyAsync checks again once it holds the
        // lock.
        if (now == _applied) return;   // already applied
        ApplyPolicyAsync().ContinueWith(t =>
            _log.LogError(t.Exception, "Falha ao aplicar a licença nas gravações"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task ApplyPolicyAsync()
    {
        await _lock.WaitAsync();
        try
        {
            var now = (_policy.MaxInputs, _policy.AutoStart, _policy.SessionLimit);
            if (now == _applied) return;
            _log.LogWarning("Licença mudou: até {Max} entrada(s), início automático {Auto}, limite por gravação {Limit}",
                now.MaxInputs, now.AutoStart ? "sim" : "não", now.SessionLimit?.ToString() ?? "nenhum");
            _applied = now;

            var running = Recorders.ToList();
            // Recorders is ordered by SortOrder then id, so the inputs at the end of that order
            // are the ones stopped.
            foreach (var extra in running.Skip(now.MaxInputs))
            {
                _recorders.TryRemove(extra.Input.Id, out _);
                EndSession(extra.Input.Id);
                await extra.StopAsync();
                _log.LogWarning("Gravação parada pela licença: {Input}", extra.Input.Name);
            }

            foreach (var recorder in Recorders)
            {
                if (now.SessionLimit is { } limit)
                {
                    // A running session keeps its original deadline; only recorders without one
                    // get a new timer.
                    if (!_sessions.ContainsKey(recorder.Input.Id))
                        StartSession(recorder.Input, limit);
                }
                else
                    EndSession(recorder.Input.Id);
            }

            if (now.AutoStart)
            {
                // With room left again, the entries switched on but not recording start where they left off.
                foreach (var input in await _inputs.GetAllAsync())
                {
                    // Stops as soon as the limit is reached; inputs not started stay off until the
                    // next change.
                    if (_recorders.Count >= now.MaxInputs) break;
                    if (input.ShouldRecord && !_recorders.ContainsKey(input.Id))
                        StartCore(input);
                }
            }
        }
        finally { _lock.Release(); }
        RecordersChanged?.Invoke(this, EventArgs.Empty);
    }

    // ----- Lock already held by caller -----
    private async Task StopAllCoreAsync()
    {
        var copy = _recorders.Values.ToList();
        // Cleared before awaiting the stops, so callers holding the lock never see recorders that
        // are shutting down.
        _recorders.Clear();
        foreach (var id in _sessions.Keys.ToList())
            EndSession(id);
        await Task.WhenAll(copy.Select(r => r.StopAsync()));
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        // The settings service fires it on every save, not only when this field changed;
        // only a new recordings folder restarts the recorders.
        if (string.Equals(settings.RecordingsRoot, _recordingsRoot, StringComparison.OrdinalIgnoreCase))
            return;

        ReloadAllAsync()
            .ContinueWith(t => _log.LogError(t.Exception, "Falha ao reiniciar gravações após mudar a pasta"),
                TaskContinuationOptions.OnlyOnFaulted);
    }
}
