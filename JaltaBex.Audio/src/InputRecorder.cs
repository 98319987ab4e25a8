/*
 * Runs one input's recording loop on a background task, started by Start and ended by StopAsync,
 * and keeps re-entering capture until stopped. Each pass checks the recording window. Inside the
 * window it picks the WASAPI, stream or capture-card path, while a watcher cancels that pass when
 * the window closes. Each path turns its source into float frames at the output rate and channel
 * count, then hands them to the level meter, the optional cue service and the segment writers.
 * Fields such as _peak, _segments, _playout, _streamLog and _live hold the state of the running
 * pass, and the public properties read them from other threads. Failures set the Error state, and
 * the loop retries after a short delay or reconnects at once.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace JaltaBex.Audio;

/// <summary>
/// Grava uma entrada: captura WASAPI (microfone ou loopback), stream via FFmpeg ou placa de
/// captura de vídeo. Só atua dentro da faixa de gravação configurada, abandonando o dispositivo
/// fora dela. A captura só copia os blocos para um canal; a conversão e a reamostragem ficam numa
/// tarefa separada, para o buffer interno do WASAPI não descartar áudio.
/// </summary>
public sealed class InputRecorder
{
    /// <summary>Pico a partir disto é som de verdade.</summary>
    private const float SilenceThreshold = 0.001f;

    /// <summary>Silêncio contínuo disto é considerado falta de sinal.</summary>
    private static readonly TimeSpan SilenceAlarm = TimeSpan.FromSeconds(10);

    /// <summary>Espera antes de tentar o dispositivo de novo após uma falha.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>Intervalo com que a faixa de gravação é conferida durante a captura.</summary>
    private static readonly TimeSpan WindowCheck = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Teto da espera fora da faixa. Se a próxima mudança da faixa vem antes, a espera termina nela.
    /// </summary>
    private static readonly TimeSpan OutOfWindowRecheck = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Só o loopback fica mudo quando nada toca: não chegam blocos. Depois deste tempo sem bloco,
    /// o trecho é preenchido com silêncio.
    /// </summary>
    private static readonly TimeSpan LoopbackIdle = TimeSpan.FromMilliseconds(250);

    /// <summary>Margem descontada do relógio ao preencher silêncio no loopback.</summary>
    private static readonly TimeSpan LoopbackGuard = TimeSpan.FromMilliseconds(150);

    /// <summary>Intervalo de conversão das peças de áudio em curso.</summary>
    private static readonly System.TimeSpan AudioPiecePoll = System.TimeSpan.FromSeconds(2);

    /// <summary>Renova a resolução do YouTube no máximo a cada este intervalo.</summary>
    public static readonly TimeSpan YouTubeRenewEvery = TimeSpan.FromHours(5);

    /// <summary>Margem antes da expiração da URL do YouTube em que ela é renovada.</summary>
    private static readonly TimeSpan YouTubeRenewMargin = TimeSpan.FromMinutes(30);

    /// <summary>Pausas crescentes antes de tentar resolver o YouTube de novo após falhas seguidas.</summary>
    private static readonly TimeSpan[] YouTubeBackoff =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10)];

    /// <summary>
    /// Fixed pause used instead of the backoff table when resolution fails as Blocked.
    /// </summary>
    private static readonly TimeSpan YouTubeBlockedWait = TimeSpan.FromMinutes(15);

    /// <summary>Intervalo em que o vídeo gravado é recolhido.</summary>
    private static readonly TimeSpan VideoPoll = TimeSpan.FromSeconds(1);

    /// <summary>Ritmo do motor de reprodução do stream.</summary>
    private static readonly TimeSpan StreamTick = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Buffer is rented from ArrayPool and may be longer than Length. The code that takes a chunk
    /// out of the channel, or the channel's drop callback, returns the buffer. CapturedUtc is the
    /// clock time of the DataAvailable callback.
    /// </summary>
    private readonly record struct Chunk(byte[] Buffer, int Length, DateTime CapturedUtc);

    /// <summary>
    /// Reader is the task running Feed.RunAsync until Stop is cancelled. StopLiveVideoAsync tears
    /// all three down.
    /// </summary>
    private sealed record LiveSession(LiveVideoFeed Feed, Task Reader, CancellationTokenSource Stop);

    /// <summary>
    /// Base folder handed to every segment writer created here.
    /// </summary>
    private readonly string _recordingsRoot;
    /// <summary>
    /// Finished audio segments are published here by SegmentWriter and StreamAudioPieces.
    /// </summary>
    private readonly ChannelWriter<Segment> _segmentSink;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly TimeProvider _time;
    private readonly int _outRate;
    /// <summary>
    /// Channel count after the input's channel mode is applied. All sample counts below are frames
    /// multiplied by this.
    /// </summary>
    private readonly int _outChannels;
    /// <summary>
    /// Created by Start and disposed by StopAsync after the loop has ended.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Writer of the current capture pass, kept so CurrentSegmentStartUtc can be read from outside.
    /// </summary>
    private SegmentWriter? _segments;
    /// <summary>
    /// Time of the last block whose peak reached SilenceThreshold. The NoSignal decision measures
    /// from it, and ProblemSinceUtc is backdated to it.
    /// </summary>
    private DateTime _lastSoundUtc;
    /// <summary>
    /// Written by the capture threads and read by Peak, always through Volatile.
    /// </summary>
    private float _peak;
    /// <summary>
    /// Set only while CaptureFfmpegAsync runs. It feeds the buffer properties and NowPlaying.
    /// </summary>
    private PlayoutBuffer? _playout;
    private FfmpegLog? _streamLog;
    private readonly CueService? _cue;
    private readonly ChannelWriter<VideoSegment>? _videoSink;
    private readonly YtDlp _ytDlp;
    private VideoSegmentWriter? _video;
    /// <summary>
    /// Last HLS variant description, so a repeated choice on reconnect is not logged again.
    /// </summary>
    private string? _lastHlsChoice;

    /// <summary>Conversão do áudio gravado do YouTube em peças.</summary>
    private StreamAudioPieces? _audioPieces;
    /// <summary>
    /// Current live picture session, or null when the pass has no video.
    /// </summary>
    private LiveSession? _live;
    /// <summary>
    /// Once video is seen in a stream it stays set, so every later connection of this recorder
    /// opens with video.
    /// </summary>
    private bool _streamVideoSeen;
    /// <summary>
    /// Set by DetectStreamVideoAsync on a background task and read in CaptureStreamAsync's catch
    /// filter, hence volatile.
    /// </summary>
    private volatile bool _restartForVideo;
    /// <summary>
    /// Set by RenewYouTubeAtAsync just before it stops the decoder, so the resulting IOException is
    /// treated as a planned reconnect.
    /// </summary>
    private volatile bool _renewingYouTube;
    /// <summary>
    /// Tells RunAsync to skip RetryDelay once after a planned YouTube renewal.
    /// </summary>
    private bool _reconnectNow;
    /// <summary>
    /// Consecutive resolution failures. Used as the index into YouTubeBackoff and reset on success.
    /// </summary>
    private int _youTubeFailures;
    /// <summary>
    /// Until this time, ResolveYouTubeAsync waits before calling yt-dlp again.
    /// </summary>
    private DateTime _youTubeRetryAfterUtc;
    private string? _youTubeLastError;
    /// <summary>
    /// Starts at default. Switches to Udp once a camera rejects RTSP over TCP, and then stays Udp
    /// for later connections.
    /// </summary>
    private RtspTransport _rtsp;

    /// <summary>Nome da estação informado pelo stream, enquanto ele toca.</summary>
    public string? StreamStationName => _streamLog?.StationName;

    /// <summary>
    /// Name of the H.264 encoder found for the last video pass. It is not cleared when the pass
    /// ends.
    /// </summary>
    public string? VideoEncoder { get; private set; }

    /// <summary>
    /// Null when no video writer is active.
    /// </summary>
    public string? LatestThumbnail => _video?.LatestThumbnail;

    public bool IsVideo => Input.SourceType == AudioSourceType.Video;

    /// <summary>
    /// The output rate and channel count are fixed here from the input, so every capture path
    /// converts to this same format. A null ytDlp falls back to YtDlp.Shared and a null time to the
    /// system clock.
    /// </summary>
    public InputRecorder(AudioInput input, string recordingsRoot, ChannelWriter<Segment> segmentSink, Microsoft.Extensions.Logging.ILogger log, TimeProvider? time = null, CueService? cue = null, ChannelWriter<VideoSegment>? videoSink = null, YtDlp? ytDlp = null)
    {
        _ytDlp = ytDlp ?? YtDlp.Shared;
        _videoSink = videoSink;
        _cue = cue;
        Input = input;
        _recordingsRoot = recordingsRoot;
        _segmentSink = segmentSink;
        _log = log;
        _time = time ?? TimeProvider.System;
        _outRate = input.SampleRate;
        _outChannels = RecordingFormat.OutputChannels(input.ChannelMode);
    }

    public AudioInput Input { get; }

    public bool IsLoopback => Input.SourceType == AudioSourceType.Loopback;

    public bool IsStream => Input.SourceType == AudioSourceType.Stream;

    public double? StreamBufferedSeconds => _playout?.BufferedSeconds;

    public double? StreamBufferSize => _playout?.SizeSeconds;

    /// <summary>
    /// What is heard lags the stream by the playout buffer, so the title is looked up at now minus
    /// the buffer size. With a 10 s buffer, the title returned is the one the log had 10 s ago.
    /// </summary>
    public string? NowPlaying
    {
        get
        {
            FfmpegLog? log = _streamLog;
            if (log is null) return null;
            PlayoutBuffer? playout = _playout;
            if (playout is null) return null;
            return log.TitleAt(_time.GetUtcNow().UtcDateTime - TimeSpan.FromSeconds(playout.SizeSeconds));
        }
    }

    public RecorderState State { get; private set; }

    public string? LastError { get; private set; }

    public string? DeviceFormat { get; private set; }

    /// <summary>
    /// Null while recording normally. Otherwise it holds the time the current run of problem states
    /// began.
    /// </summary>
    public DateTime? ProblemSinceUtc { get; private set; }

    public float Peak => Volatile.Read(ref _peak);

    /// <summary>
    /// When YouTube with video is active, the audio pieces own the segment timing, so they take
    /// precedence over the plain segment writer.
    /// </summary>
    public DateTime? CurrentSegmentStartUtc => _audioPieces?.CurrentSegmentStartUtc ?? _segments?.CurrentSegmentStartUtc;

    /// <summary>
    /// Refreshed by RunAsync and by the window watcher every second.
    /// </summary>
    public DateTime? NextWindowChangeLocal { get; private set; }

    /// <summary>
    /// The plan is evaluated against local wall time, not UTC.
    /// </summary>
    private RecordingStatus Window() => RecordingPlan.Evaluate(Input, _time.GetLocalNow().DateTime);

    /// <summary>
    /// Does nothing while a loop is already running, so repeated calls don't start a second
    /// capture.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Waits for RunAsync to finish, which leaves the state at Stopped, before disposing the token
    /// source that the loop still uses.
    /// </summary>
    public async Task StopAsync()
    {
        if (_loop is null) return;
        _cts!.Cancel();
        await _loop.ConfigureAwait(false);
        _loop = null;
        _cts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The window is re-read on every pass, so a schedule change takes effect at the next
            // pass.
            RecordingStatus window = Window();
            NextWindowChangeLocal = window.NextChangeLocal;
            if (!window.IsActive)
            {
                // Zero the meter so a stale level isn't shown while idle.
                Volatile.Write(ref _peak, 0f);
                SetState(RecorderState.OutOfWindow);
                // A timeout comes back as true and re-evaluates the window. Cancellation comes
                // back as false and ends the loop.
                if (await WaitOutOfWindowAsync(window, ct).ConfigureAwait(false)) continue;
                break;
            }

            using CancellationTokenSource windowEnd = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Watches the window and cancels windowEnd when it closes. Closing the window ends the
            // capture the same way as a stop request.
            Task watcher = WatchWindowEndAsync(windowEnd);
            try
            {
                SetState(RecorderState.Starting);
                // Stream inputs go to CaptureStreamAsync, Video inputs to CaptureVideoAsync, and
                // all other types to the WASAPI path.
                await (IsStream ? CaptureStreamAsync(windowEnd.Token) : IsVideo ? CaptureVideoAsync(windowEnd.Token) : CaptureAsync(windowEnd.Token)).ConfigureAwait(false);
            }
            catch (Exception ex) when (!windowEnd.IsCancellationRequested)
            {
                // Only failures that were not caused by the window closing or by a stop are logged
                // and shown as Error. Exceptions thrown during cancellation are dropped by the
                // next catch.
                _log.LogWarning(ex, "Falha na captura da entrada {Input}", Input.Name);
                SetState(RecorderState.Error, ex.Message);
            }
            catch (Exception) when (windowEnd.IsCancellationRequested)
            {
            }
            finally
            {
                // Cancel first so the watcher's loop ends, then await it, so no watcher outlives
                // this pass.
                await windowEnd.CancelAsync().ConfigureAwait(false);
                await watcher.ConfigureAwait(false);
            }

            // After a pass, a stop ends the loop. A closed window loops back at once to the
            // out-of-window wait. A planned reconnect loops with no delay. Anything else waits
            // RetryDelay before trying again.
            if (ct.IsCancellationRequested) break;
            if (!Window().IsActive)
            {
                _log.LogInformation("Fim da faixa de gravação da entrada {Input}", Input.Name);
                continue;
            }
            if (_reconnectNow)
            {
                _reconnectNow = false;
                continue;
            }
            try { await Task.Delay(RetryDelay, _time, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        Volatile.Write(ref _peak, 0f);
        SetState(RecorderState.Stopped);
    }

    /// <summary>
    /// Sleeps for the shorter of 30 s and the time until the next window change, clamped at zero. A
    /// change due in 12 s waits 12 s, one due in 2 h waits 30 s, and one already past waits 0.
    /// </summary>
    private async Task<bool> WaitOutOfWindowAsync(RecordingStatus window, CancellationToken ct)
    {
        TimeSpan wait = OutOfWindowRecheck;
        if (window.NextChangeLocal is DateTime next)
        {
            TimeSpan untilChange = next - _time.GetLocalNow().DateTime;
            if (untilChange < wait) wait = untilChange < TimeSpan.Zero ? TimeSpan.Zero : untilChange;
        }
        try
        {
            await Task.Delay(wait, _time, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every WindowCheck it refreshes NextWindowChangeLocal and cancels the capture once the window
    /// is inactive. It stops when capture is cancelled, by itself or by the caller, and swallows
    /// the resulting cancellation.
    /// </summary>
    private async Task WatchWindowEndAsync(CancellationTokenSource capture)
    {
        try
        {
            while (!capture.IsCancellationRequested)
            {
                await Task.Delay(WindowCheck, _time, capture.Token).ConfigureAwait(false);
                RecordingStatus window = Window();
                NextWindowChangeLocal = window.NextChangeLocal;
                if (!window.IsActive) await capture.CancelAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Opens the WASAPI device by id. Loopback uses WasapiLoopbackCapture. Input devices use
    /// WasapiCapture with event-driven sync and a 100 ms buffer. The capture thread only queues
    /// copies, and ProcessAsync does the rest on a worker task.
    /// </summary>
    private async Task CaptureAsync(CancellationToken ct)
    {
        using MMDeviceEnumerator enumerator = new();
        using MMDevice device = enumerator.GetDevice(Input.DeviceId);
        using IWaveIn capture = IsLoopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device, true, 100);

        // The converter and resampler are built from the device's own mix format, so conversion to
        // the output rate and channels happens after capture.
        WaveFormat format = capture.WaveFormat;
        SampleConverter converter = new(format, Input.ChannelMode);
        Resampler resampler = new(format.SampleRate, _outRate, _outChannels);
        DeviceFormat = $"{format.SampleRate / 1000d:0.#} kHz · {format.BitsPerSample} bits · {format.Channels} ch" + (IsLoopback ? " · loopback" : "");

        // Holds up to 1000 blocks. When the worker falls behind, the oldest block is dropped, its
        // buffer is returned to the pool and a warning is logged, so the capture callback never
        // waits.
        Channel<Chunk> chunks = Channel.CreateBounded<Chunk>(
            new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true },
            dropped =>
            {
                ArrayPool<byte>.Shared.Return(dropped.Buffer);
                _log.LogWarning("Bloco de áudio descartado na entrada {Input}", Input.Name);
            });
        // Completed by RecordingStopped with the device's exception or null. Continuations run
        // asynchronously so they don't run on NAudio's thread.
        TaskCompletionSource<Exception?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // NAudio's buffer is copied into a pooled array before queuing. Empty callbacks are
        // ignored.
        capture.DataAvailable += (_, e) =>
        {
            if (e.BytesRecorded == 0) return;
            byte[] copy = ArrayPool<byte>.Shared.Rent(e.BytesRecorded);
            Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
            chunks.Writer.TryWrite(new Chunk(copy, e.BytesRecorded, _time.GetUtcNow().UtcDateTime));
        };
        // Completing the writer lets ProcessAsync drain what is queued and then finish.
        capture.RecordingStopped += (_, e) =>
        {
            chunks.Writer.TryComplete();
            stopped.TrySetResult(e.Exception);
        };

        // Silence is measured from the start of capture, so NoSignal can only appear after
        // SilenceAlarm has passed.
        _lastSoundUtc = _time.GetUtcNow().UtcDateTime;
        SegmentWriter segments = new(Input, _recordingsRoot, _segmentSink);
        _segments = segments;
        capture.StartRecording();
        SetState(RecorderState.Recording);
        // Started with CancellationToken.None. It ends only when the channel completes, so queued
        // audio is still written after a stop.
        Task worker = Task.Run(() => ProcessAsync(chunks.Reader, converter, resampler, segments), CancellationToken.None);

        // A stop request stops the device, which raises RecordingStopped and completes the
        // channel.
        using (ct.Register(() => capture.StopRecording()))
        {
            // If the worker fails before the device stops, the device is stopped here so the
            // awaits below can finish.
            if (await Task.WhenAny(stopped.Task, worker).ConfigureAwait(false) == worker && worker.IsFaulted)
                capture.StopRecording();
            // Both tasks are awaited. A worker exception surfaces from await worker, and the
            // device's error is rethrown next. An end that was neither cancelled nor an error
            // means the device stopped on its own, which is reported as an IOException so RunAsync
            // retries.
            Exception? captureError = await stopped.Task.ConfigureAwait(false);
            await worker.ConfigureAwait(false);
            if (captureError is not null) throw captureError;
            if (!ct.IsCancellationRequested) throw new IOException("A captura foi interrompida pelo dispositivo.");
        }
    }

    /// <summary>
    /// For each queued block: convert to float at the target channel layout, resample to the output
    /// rate, update the meter, feed the cue service, then write to segments. The scratch arrays are
    /// reused and only grow.
    /// </summary>
    private async Task ProcessAsync(ChannelReader<Chunk> reader, SampleConverter converter, Resampler resampler, SegmentWriter segments)
    {
        float[] converted = [];
        float[] resampled = [];
        try
        {
            while (await WaitForDataAsync(reader, segments).ConfigureAwait(false))
            {
                while (reader.TryRead(out Chunk chunk))
                {
                    try
                    {
                        int frames = converter.FrameCount(chunk.Length);
                        Grow(ref converted, frames * _outChannels);
                        converter.Convert(chunk.Buffer.AsSpan(0, chunk.Length), converted);
                        Grow(ref resampled, resampler.MaxOutputFrames(frames) * _outChannels);
                        int outFrames = resampler.Process(converted, frames, resampled);
                        UpdateLevel(resampled, outFrames * _outChannels, chunk.CapturedUtc);
                        _cue?.Write(Input.Id, resampled.AsSpan(0, outFrames * _outChannels), _outRate, _outChannels);
                        // The block is treated as ending at its capture time, so its start is the
                        // capture time minus the length of the frames produced. 4800 frames at
                        // 48000 Hz start 0.1 s before CapturedUtc.
                        DateTime startUtc = chunk.CapturedUtc.AddTicks(-outFrames * TimeSpan.TicksPerSecond / _outRate);
                        segments.Write(resampled, outFrames, startUtc);
                    }
                    finally
                    {
                        // The pooled buffer goes back even if conversion or writing throws.
                        ArrayPool<byte>.Shared.Return(chunk.Buffer);
                    }
                }
            }
        }
        finally
        {
            // The open segment is closed whether the channel completed or processing failed.
            segments.Close();
        }
    }

    /// <summary>
    /// Returns false once the channel is completed and empty. Microphones just wait. Loopback waits
    /// at most LoopbackIdle per try, because no blocks arrive while nothing plays.
    /// </summary>
    private async Task<bool> WaitForDataAsync(ChannelReader<Chunk> reader, SegmentWriter segments)
    {
        if (!IsLoopback) return await reader.WaitToReadAsync().ConfigureAwait(false);
        while (true)
        {
            using CancellationTokenSource idle = new(LoopbackIdle);
            try
            {
                // Only the idle timeout is caught below. The loop then waits again.
                return await reader.WaitToReadAsync(idle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (idle.IsCancellationRequested)
            {
                // Silence is filled only up to now minus LoopbackGuard, leaving room for a block
                // that is still in flight. The meter is zeroed and the silence state is
                // re-evaluated even though no block came.
                DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
                segments.FillSilenceUntil(nowUtc - LoopbackGuard);
                Volatile.Write(ref _peak, 0f);
                UpdateSilenceState(nowUtc);
            }
        }
    }

    /// <summary>
    /// The peak is the largest absolute sample, capped at 1 for the meter. A block at or above
    /// 0.001 counts as sound and moves _lastSoundUtc to the block's time.
    /// </summary>
    private void UpdateLevel(float[] samples, int count, DateTime capturedUtc)
    {
        float peak = 0f;
        for (int i = 0; i < count; i++)
        {
            float value = Math.Abs(samples[i]);
            if (value > peak) peak = value;
        }
        Volatile.Write(ref _peak, Math.Min(peak, 1f));
        if (peak >= SilenceThreshold) _lastSoundUtc = capturedUtc;
        UpdateSilenceState(capturedUtc);
    }

    /// <summary>
    /// NoSignal after more than SilenceAlarm without sound, unless live video frames are arriving.
    /// With the last sound at t and now at t+11 s, the state is NoSignal. At t+9 s it stays
    /// Recording.
    /// </summary>
    private void UpdateSilenceState(DateTime nowUtc) =>
        SetState(nowUtc - _lastSoundUtc > SilenceAlarm && !ImageArriving ? RecorderState.NoSignal : RecorderState.Recording);

    /// <summary>
    /// False when there is no live session, because the lifted comparison with null is false.
    /// </summary>
    private bool ImageArriving => _live?.Feed.FrameNumber > 0;

    /// <summary>
    /// ProblemSinceUtc is only assigned when empty, so it keeps the start of the first problem
    /// state in a row. For NoSignal it is backdated to the last sound. Any other state clears it.
    /// LastError is replaced on Error and cleared on Stopped, Recording or OutOfWindow, so Starting
    /// and NoSignal keep the previous message.
    /// </summary>
    private void SetState(RecorderState state, string? error = null)
    {
        if (state is RecorderState.Starting or RecorderState.NoSignal or RecorderState.Error)
            ProblemSinceUtc ??= state == RecorderState.NoSignal ? _lastSoundUtc : _time.GetUtcNow().UtcDateTime;
        else
            ProblemSinceUtc = null;

        if (state == RecorderState.Error)
            LastError = error;
        else if (state is RecorderState.Stopped or RecorderState.Recording or RecorderState.OutOfWindow)
            LastError = null;

        State = state;
    }

    /// <summary>
    /// The array is only replaced when too small, and the old contents are not kept. Callers
    /// overwrite the needed range each time.
    /// </summary>
    private static void Grow<T>(ref T[] array, int size)
    {
        if (array.Length < size) array = new T[size];
    }

    /// <summary>
    /// Resolves the address, decides whether video is involved, picks an HLS variant, starts the
    /// live picture, the video writer and FFmpeg, then runs one of three loops. Background tasks
    /// can stop the decoder to renew a YouTube address or to reconnect with video. The catch
    /// filters turn those ends into reconnects or explanatory errors.
    /// </summary>
    private async Task CaptureStreamAsync(CancellationToken ct)
    {
        StreamSource source = Input.StreamSource ?? throw new InvalidOperationException("A fonte de streaming desta entrada não foi encontrada.");
        DeviceFormat = "Conectando ao stream…";
        // A YouTube input with video off is resolved and played as audio only.
        bool youTubeAudioOnly = source.IsYouTube && Input.VideoMode == VideoMode.Off;

        string url;
        string? audioUrl;
        DateTime? renewAt;
        // Resolution may first wait out the backoff from earlier failures.
        if (source.IsYouTube)
            (url, audioUrl, renewAt) = await ResolveYouTubeAsync(source, !youTubeAudioOnly, ct).ConfigureAwait(false);
        else
            (url, audioUrl, renewAt) = (source.Url, null, null);

        // Snapshot of the transport used for this attempt. The catch filter compares against it
        // even if _rtsp changes.
        RtspTransport rtsp = _rtsp;
        bool youTubeVideo = source.IsYouTube && !youTubeAudioOnly;
        // Video is used for YouTube unless it is audio-only. For other sources it is used when the
        // source declares video, or when video was found on an earlier connection.
        bool hasVideo = youTubeVideo
            || (!youTubeAudioOnly && (source.MediaKind is StreamMediaKind.Video or StreamMediaKind.AudioVideo || _streamVideoSeen));
        bool videoOnly = !source.IsYouTube && source.MediaKind == StreamMediaKind.Video;

        string? videoMap = null;
        string? audioMap = null;
        if (hasVideo && !source.IsYouTube)
        {
            // Variant selection needs the source's credentials. A null result leaves the original
            // URL and no stream maps.
            HlsChoice? hls = await HlsVariants.ChooseAsync(url, source.Username, SecretProtector.Unprotect(source.ProtectedPassword), source.VideoQuality, ct).ConfigureAwait(false);
            if (hls is not null)
            {
                url = hls.Url;
                videoMap = hls.VideoMap;
                audioMap = hls.AudioMap;
                if (hls.Description != _lastHlsChoice)
                    _log.LogInformation("HLS de {Input}: versão {Choice} pela qualidade \"{Quality}\"", Input.Name, hls.Description, StreamQuality.ShortText(source.VideoQuality));
                _lastHlsChoice = hls.Description;
            }
        }

        // The YouTube picture is delayed by the same buffer seconds used for the stream's audio
        // playout. Other sources show their picture without delay.
        LiveSession? live = hasVideo ? StartLiveVideo(youTubeVideo ? TimeSpan.FromSeconds(source.BufferSeconds) : default) : null;
        // Video is recorded only when the input's video mode is on and a video sink was given.
        // Otherwise the picture is only shown live.
        VideoSegmentWriter? video = hasVideo && Input.VideoMode != VideoMode.Off && _videoSink is not null
            ? new VideoSegmentWriter(Input, _recordingsRoot, _videoSink, _time)
            : null;

        FfmpegDecoder decoder;
        FfmpegDecoder? sound = null;
        StreamAudioPieces? pieces = null;
        try
        {
            IReadOnlyList<string>? encoderArguments = null;
            // An encoder is only needed when video is re-encoded. Faithful mode copies the stream.
            if (video is not null && Input.VideoMode != VideoMode.Faithful)
            {
                string encoder = await VideoDevices.DetectEncoderAsync().ConfigureAwait(false)
                    ?? throw new IOException("Nenhum encoder de vídeo H.264 funcionou neste computador: escolha \"Fiel\" (cópia, sem recodificar) na entrada.");
                VideoEncoder = encoder;
                encoderArguments = VideoFormat.EncoderArguments(encoder, Input.VideoMode);
            }
            StreamVideoRecording? recording = video is null ? null : new StreamVideoRecording(video.StagingFolder, video.Begin(), encoderArguments);
            // For YouTube with video, the MP3 pieces come from the recorded audio. They share the
            // video writer's clock when there is one.
            if (youTubeVideo)
                pieces = new StreamAudioPieces(Input, _recordingsRoot, _segmentSink, video?.Clock ?? new StreamClock());

            // For YouTube with video, this process writes the live picture, the video recording
            // and the audio pieces, and the second process below supplies the audio heard live.
            decoder = FfmpegDecoder.Start(url, source.Username, SecretProtector.Unprotect(source.ProtectedPassword), _outRate, null, true, rtsp,
                live?.Feed.PipePath, recording, !videoOnly && !youTubeVideo, audioUrl, !source.IsYouTube, pieces?.Begin(), videoMap, audioMap);
            if (youTubeVideo)
            {
                // Falls back to the main URL when yt-dlp gave no separate audio URL.
                sound = FfmpegDecoder.Start(audioUrl ?? url, source.Username, SecretProtector.Unprotect(source.ProtectedPassword), _outRate, null, true, RtspTransport.Tcp,
                    null, null, true, null, true, null, null, null);
            }
        }
        catch
        {
            // If startup fails, the live picture already started is stopped before rethrowing.
            await StopLiveVideoAsync(live).ConfigureAwait(false);
            throw;
        }

        if (video is not null)
        {
            // Read lazily through the decoder's log, because the first video time is known only
            // after FFmpeg reports it.
            video.FirstVideoUtc = () => decoder.Log.VideoStartUtc;
            video.StreamTimes = source.IsYouTube;
            _video = video;
        }

        using CancellationTokenSource detect = new();
        // Only sources opened without a live picture are watched for video. YouTube audio-only
        // never is.
        Task detector = live is null && !youTubeAudioOnly ? DetectStreamVideoAsync(decoder, detect.Token) : Task.CompletedTask;
        // Renewal is scheduled only when resolution gave a renew time, which happens for YouTube.
        Task renewal = renewAt is DateTime atUtc ? RenewYouTubeAtAsync(decoder, atUtc, detect.Token) : Task.CompletedTask;
        try
        {
            if (sound is not null && pieces is not null)
                await CaptureYouTubeVideoAsync(decoder, sound, video, pieces, TimeSpan.FromSeconds(source.BufferSeconds), ct).ConfigureAwait(false);
            else if (videoOnly && live is not null)
                await CaptureVideoOnlyAsync(decoder, live.Feed, video, ct).ConfigureAwait(false);
            else
                await CaptureFfmpegAsync(decoder, TimeSpan.FromSeconds(source.BufferSeconds), ct, video, true).ConfigureAwait(false);
        }
        catch (IOException) when (_renewingYouTube)
        {
            // A planned renewal stop is not an error. The finally below sets _reconnectNow, so
            // RunAsync reconnects without waiting.
            _log.LogInformation("Endereço da live do YouTube renovado antes de expirar: entrada {Input} reconectando", Input.Name);
        }
        catch (IOException) when (_restartForVideo)
        {
            // The message reaches the Error state. The next connection opens with video because
            // _streamVideoSeen is now set.
            throw new IOException("Vídeo encontrado no stream; reconectando para mostrar o vídeo no Ao vivo.");
        }
        catch (IOException) when (rtsp == default && decoder.Log.RtspTcpRejected)
        {
            // Only when TCP was the default transport and the log shows TCP was rejected. Later
            // attempts use UDP.
            _rtsp = RtspTransport.Udp;
            _log.LogInformation("A fonte {Source} não aceita RTSP por TCP; a entrada {Input} passa a conectar por UDP", source.Name, Input.Name);
            throw new IOException("A câmera só aceita RTSP por UDP; reconectando por UDP.");
        }
        catch (IOException ex) when (rtsp == RtspTransport.Udp && (ex.Message.Contains("a tempo") || ex.Message.Contains("nenhum áudio")))
        {
            // Matches the decoder's own Portuguese messages for a timeout or no audio, and then
            // explains the firewall case.
            throw new IOException("A câmera só aceita RTSP por UDP e nada chegou por UDP: o Firewall do Windows está bloqueando o FFmpeg. Reinstale o Auditor de Mídia (a instalação libera o FFmpeg) ou marque esta rede como Privada nas configurações do Windows.", ex);
        }
        finally
        {
            // Flags are cleared for the next pass. The background tasks are cancelled and awaited
            // before the live picture and video writer are released.
            _restartForVideo = false;
            if (_renewingYouTube) _reconnectNow = true;
            _renewingYouTube = false;
            await detect.CancelAsync().ConfigureAwait(false);
            await detector.ConfigureAwait(false);
            await renewal.ConfigureAwait(false);
            await StopLiveVideoAsync(live).ConfigureAwait(false);
            if (video is not null)
            {
                try { video.Finish(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex, "Falha ao recolher o vídeo da entrada {Input}", Input.Name);
                }
                _video = null;
            }
        }
    }

    /// <summary>
    /// YouTube com vídeo: um FFmpeg grava a imagem e as peças de áudio, outro toca o áudio ao vivo.
    /// </summary>
    private async Task CaptureYouTubeVideoAsync(FfmpegDecoder picture, FfmpegDecoder sound, VideoSegmentWriter? video, StreamAudioPieces pieces, TimeSpan buffer, CancellationToken ct)
    {
        using FfmpegDecoder _ = picture;
        // Exposed so CurrentSegmentStartUtc follows the pieces.
        _audioPieces = pieces;
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Converts recorded audio into pieces every AudioPiecePoll. A failed poll is logged and
        // retried on the next tick rather than ending capture.
        Task converter = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { pieces.Poll(stop.Token); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    _log.LogWarning(ex, "Falha ao converter o áudio gravado da entrada {Input}", Input.Name);
                }
                try { await Task.Delay(AudioPiecePoll, _time, stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, CancellationToken.None);

        Task<int> pictureExit = picture.WaitForExitAsync();
        // recordMp3 is false because the MP3 segments come from the pieces, not from the live
        // audio.
        Task liveAudio = CaptureFfmpegAsync(sound, buffer, stop.Token, video, false);
        Task first;
        try
        {
            // Capture ends when either the picture process exits or the live audio loop ends.
            first = await Task.WhenAny(pictureExit, liveAudio).ConfigureAwait(false);
        }
        finally
        {
            // Teardown order: stop the live loop and the picture process, wait for the audio loop
            // and the converter, give FFmpeg up to 5 s to exit, then finish the pieces so the last
            // recorded audio is converted.
            await stop.CancelAsync().ConfigureAwait(false);
            picture.Stop();
            try { await liveAudio.ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
            await converter.ConfigureAwait(false);
            using (CancellationTokenSource exitWait = new(TimeSpan.FromSeconds(5)))
            {
                try { await pictureExit.WaitAsync(exitWait.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            try { pieces.Finish(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _log.LogWarning(ex, "Falha ao converter o último áudio gravado da entrada {Input}", Input.Name);
            }
            _audioPieces = null;
        }

        // After a stop, nothing is reported. Otherwise the live audio's IOException is used if it
        // ended first, and the picture process's log explains anything else.
        if (ct.IsCancellationRequested) return;
        if (first == liveAudio && liveAudio.Exception?.InnerException is IOException audioError) throw audioError;
        throw new IOException(picture.Log.Explain());
    }

    /// <summary>Stream só de vídeo: não há áudio, o estado segue a chegada de quadros.</summary>
    private async Task CaptureVideoOnlyAsync(FfmpegDecoder decoder, LiveVideoFeed feed, VideoSegmentWriter? video, CancellationToken ct)
    {
        using FfmpegDecoder _ = decoder;
        // Published so the station name is available while this loop runs.
        _streamLog = decoder.Log;
        Task<int> exited = decoder.WaitForExitAsync();
        try
        {
            // With no audio there is no level. Every VideoPoll the format text and video files are
            // refreshed, and the state follows whether frames have arrived.
            while (!ct.IsCancellationRequested && !exited.IsCompleted)
            {
                try { await Task.Delay(VideoPoll, _time, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                string? info = decoder.Log.MediaInfo;
                DeviceFormat = info is null ? "Conectando ao stream…" : "Só vídeo · " + info;
                if (video is not null) PollVideo(video);
                SetState(feed.FrameNumber > 0 ? RecorderState.Recording : RecorderState.Starting);
            }
        }
        finally { _streamLog = null; }
        // The process exited without a stop, so its log explains the failure.
        if (ct.IsCancellationRequested) return;
        throw new IOException(decoder.Log.Explain());
    }

    /// <summary>Imagem ao vivo da entrada, enquanto há vídeo.</summary>
    public LiveVideoFeed? LiveVideo => _live?.Feed;

    /// <summary>
    /// Uses the input's alert settings. Without a live session it reports no problem and no start
    /// time.
    /// </summary>
    public (VideoProblem Problem, DateTime? SinceUtc) VideoHealth =>
        _live?.Feed.Health(Input.AlertNoImage, Input.AlertBlack, Input.AlertFrozen) ?? (VideoProblem.None, (DateTime?)null);

    /// <summary>Inicia a imagem ao vivo, exibida com o atraso dado.</summary>
    private InputRecorder.LiveSession StartLiveVideo(TimeSpan displayDelay = default)
    {
        // The feed runs on the thread pool until the session's token is cancelled, and becomes the
        // current session.
        LiveVideoFeed feed = new(_time) { DisplayDelay = displayDelay };
        CancellationTokenSource stop = new();
        InputRecorder.LiveSession session = new(feed, Task.Run(() => feed.RunAsync(stop.Token), CancellationToken.None), stop);
        _live = session;
        return session;
    }

    private async Task StopLiveVideoAsync(LiveSession? live)
    {
        if (live is null) return;
        // Only clears _live if it still points at this session, so a newer one isn't lost.
        if (ReferenceEquals(_live, live)) _live = null;
        // Cancel, wait for the reader to end, then dispose. Disposing before the reader ends could
        // leave it using a disposed feed.
        await live.Stop.CancelAsync().ConfigureAwait(false);
        await live.Reader.ConfigureAwait(false);
        live.Feed.Dispose();
        live.Stop.Dispose();
    }

    /// <summary>
    /// Honours any pending backoff, showing the last error while waiting. Then it resolves through
    /// yt-dlp and returns the stream URL, the optional audio URL and when to renew.
    /// </summary>
    private async Task<(string Url, string? AudioUrl, DateTime? RenewAtUtc)> ResolveYouTubeAsync(StreamSource source, bool withVideo, CancellationToken ct)
    {
        DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
        if (_youTubeRetryAfterUtc > nowUtc)
        {
            SetState(RecorderState.Error, _youTubeLastError);
            await Task.Delay(_youTubeRetryAfterUtc - nowUtc, _time, ct).ConfigureAwait(false);
            SetState(RecorderState.Starting);
        }
        DeviceFormat = "Abrindo a live do YouTube…";
        try
        {
            YouTubeStream stream = await _ytDlp.ResolveAsync(source.Url, source.YouTubeQuality, withVideo, ct).ConfigureAwait(false);
            _youTubeFailures = 0;
            _youTubeLastError = null;
            nowUtc = _time.GetUtcNow().UtcDateTime;
            // Renew 30 min before expiry, but no later than 5 h from now and no sooner than 5 min.
            // An expiry 6 h away gives 5h30, clamped to 5 h. An expiry 20 min away gives -10 min,
            // raised to 5 min.
            DateTime renewAt = stream.ExpiresUtc - YouTubeRenewMargin;
            if (renewAt > nowUtc + YouTubeRenewEvery) renewAt = nowUtc + YouTubeRenewEvery;
            if (renewAt < nowUtc + TimeSpan.FromMinutes(5)) renewAt = nowUtc + TimeSpan.FromMinutes(5);
            return (stream.Url, stream.AudioUrl, renewAt);
        }
        catch (YouTubeException ex)
        {
            // Blocked waits 15 min. Other problems step through 1, 2, 5 and 10 min by consecutive
            // failures and then stay at 10. The third failure in a row (_youTubeFailures 2) waits
            // 5 min.
            TimeSpan wait = ex.Problem == YouTubeProblem.Blocked
                ? YouTubeBlockedWait
                : YouTubeBackoff[Math.Min(_youTubeFailures, YouTubeBackoff.Length - 1)];
            _youTubeFailures++;
            _youTubeRetryAfterUtc = _time.GetUtcNow().UtcDateTime + wait;
            _youTubeLastError = $"{ex.Message} Nova tentativa às {_youTubeRetryAfterUtc.ToLocalTime():HH:mm}.";
            _log.LogWarning("YouTube da entrada {Input}: {Message} ({Problem}; nova tentativa em {Wait})", Input.Name, ex.Message, ex.Problem, wait);
            // Rethrown with the retry time in the message, so the Error state tells when the next
            // attempt happens.
            throw new YouTubeException(ex.Problem, _youTubeLastError);
        }
    }

    /// <summary>
    /// Sleeps until the renew time. If not cancelled first, it flags the renewal and stops the
    /// decoder, which makes the capture loop end with an IOException that CaptureStreamAsync treats
    /// as a reconnect.
    /// </summary>
    private async Task RenewYouTubeAtAsync(FfmpegDecoder decoder, DateTime atUtc, CancellationToken ct)
    {
        TimeSpan wait = atUtc - _time.GetUtcNow().UtcDateTime;
        try
        {
            if (wait > TimeSpan.Zero) await Task.Delay(wait, _time, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _renewingYouTube = true;
        decoder.Stop();
    }

    /// <summary>
    /// Checks the decoder's log once per second for up to 30 checks. When a video format appears,
    /// it marks video as seen, requests a restart and stops the decoder.
    /// </summary>
    private async Task DetectStreamVideoAsync(FfmpegDecoder decoder, CancellationToken ct)
    {
        try
        {
            for (int i = 0; i < 30 && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), _time, ct).ConfigureAwait(false);
                if (decoder.Log.VideoFormat is not null)
                {
                    _streamVideoSeen = true;
                    _restartForVideo = true;
                    _log.LogInformation("Vídeo encontrado no stream da entrada {Input}; reconectando com o vídeo do Ao vivo", Input.Name);
                    decoder.Stop();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Placa de captura: um só comando FFmpeg grava o vídeo em segmentos, alimenta a imagem ao vivo
    /// e entrega o áudio para os segmentos de áudio.
    /// </summary>
    private async Task CaptureVideoAsync(CancellationToken ct)
    {
        // Both devices are required before any process is started.
        if (_videoSink is null) throw new InvalidOperationException("A gravação de vídeo não está disponível.");
        if (string.IsNullOrWhiteSpace(Input.VideoDevice) || string.IsNullOrWhiteSpace(Input.CaptureAudioDevice))
            throw new InvalidOperationException("Escolha a placa de captura e o áudio dela no cadastro da entrada.");
        DeviceFormat = "Abrindo a placa de captura…";

        // Unlike streams, capture always re-encodes, so an encoder is required in every mode.
        string? encoder = await VideoDevices.DetectEncoderAsync().ConfigureAwait(false)
            ?? throw new IOException("Nenhum encoder de vídeo H.264 funcionou neste computador (placa de vídeo Intel, NVIDIA, AMD ou o do Windows).");
        VideoEncoder = encoder;

        VideoSegmentWriter video = new(Input, _recordingsRoot, _videoSink, _time);
        // Begin gives the staging target passed to FFmpeg. The writer then collects finished files
        // from its staging folder.
        string staging = video.Begin();

        LiveSession live = StartLiveVideo();
        FfmpegDecoder decoder;
        try
        {
            // One FFmpeg process records video segments, writes the live picture to the feed's
            // pipe and sends audio on its output.
            decoder = FfmpegDecoder.Start(FfmpegCommand.BuildCaptureArguments(Input.VideoDevice, Input.CaptureAudioDevice, _outRate, encoder, Input.VideoMode, video.StagingFolder, staging, live.Feed.PipePath));
        }
        catch
        {
            await StopLiveVideoAsync(live).ConfigureAwait(false);
            throw;
        }
        _log.LogInformation("Abrindo a placa de captura: {Input} ({Video} + {Audio}, {Mode}, encoder {Encoder})", Input.Name, Input.VideoDevice, Input.CaptureAudioDevice, VideoFormat.ModeName(Input.VideoMode), encoder);
        video.FirstVideoUtc = () => decoder.Log.VideoStartUtc;
        _video = video;
        // _video is only set while capture runs and is cleared before the live session stops.
        try { await CaptureLocalVideoAsync(decoder, video, ct).ConfigureAwait(false); }
        finally
        {
            _video = null;
            await StopLiveVideoAsync(live).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the audio FFmpeg sends, turns it into timestamped frames and writes segments, while a
    /// timer task collects video files. When FFmpeg ends on its own, its log is reported as an
    /// IOException.
    /// </summary>
    private async Task CaptureLocalVideoAsync(FfmpegDecoder decoder, VideoSegmentWriter video, CancellationToken ct)
    {
        SegmentWriter segments = new(Input, _recordingsRoot, _segmentSink);
        _segments = segments;
        _lastSoundUtc = _time.GetUtcNow().UtcDateTime;
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Collects finished video files every VideoPoll until the pass ends.
        Task polling = Task.Run(async () =>
        {
            using PeriodicTimer timer = new(VideoPoll, _time);
            try
            {
                while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false)) PollVideo(video);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
        }, CancellationToken.None);

        try
        {
            SampleConverter converter = new(WaveFormat.CreateIeeeFloatWaveFormat(_outRate, FfmpegCommand.Channels), Input.ChannelMode);
            // The 64 KiB read buffer is reused, and new bytes land after any carried partial
            // frame.
            byte[] bytes = new byte[65536];
            float[] converted = [];
            int carry = 0;
            long written = 0;
            DateTime? anchor = null;
            while (!ct.IsCancellationRequested)
            {
                int read = await decoder.ReadAsync(bytes.AsMemory(carry), ct).ConfigureAwait(false);
                // Zero bytes means FFmpeg closed its output.
                if (read == 0) break;
                DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
                read += carry;
                // FFmpeg delivers 32-bit float stereo, 8 bytes per frame; only whole frames are
                // converted and the remaining 0 to 7 bytes are carried to the front of the buffer
                // for the next read, e.g. 65535 bytes read gives 65528 converted and 7 carried.
                int whole = read - read % 8;
                int frames = converter.FrameCount(whole);
                // Fewer than 8 bytes gives no whole frame, so only the carry is kept.
                if (frames > 0)
                {
                    // The anchor is the first block's arrival time minus its length. Later start
                    // times come from the frame count, not the clock. At 48000 Hz the block after
                    // 48000 written frames starts exactly 1 s after the anchor.
                    anchor ??= nowUtc.AddTicks(-frames * TimeSpan.TicksPerSecond / _outRate);
                    DateTime startUtc = anchor.Value.AddTicks(written * TimeSpan.TicksPerSecond / _outRate);
                    Grow(ref converted, frames * converter.OutputChannels);
                    converter.Convert(bytes.AsSpan(0, whole), converted);
                    UpdateLevel(converted, frames * _outChannels, nowUtc);
                    _cue?.Write(Input.Id, converted.AsSpan(0, frames * _outChannels), _outRate, _outChannels);
                    segments.Write(converted, frames, startUtc);
                    written += frames;
                }
                DeviceFormat = CaptureFormat(decoder.Log, VideoEncoder);
                carry = read - whole;
                if (carry > 0) Buffer.BlockCopy(bytes, whole, bytes, 0, carry);
            }

            // A stop returns quietly. Otherwise FFmpeg gets up to 5 s to exit so its log is
            // complete, and the log is then logged and thrown.
            if (ct.IsCancellationRequested) return;
            try { await decoder.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            _log.LogWarning("FFmpeg da placa de captura {Input} parou:{NewLine}{Lines}", Input.Name, Environment.NewLine, decoder.Log.LastLines);
            throw new IOException(decoder.Log.Explain());
        }
        finally
        {
            // The polling task is stopped first, so the final video.Finish doesn't race with a
            // poll.
            await stop.CancelAsync().ConfigureAwait(false);
            await polling.ConfigureAwait(false);
            decoder.Dispose();
            segments.Close();
            _segments = null;
            Volatile.Write(ref _peak, 0f);
            try { video.Finish(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning(ex, "Não foi possível recolher o último vídeo da entrada {Input}", Input.Name);
            }
        }
    }

    /// <summary>
    /// A reader task pushes decoded audio into the playout buffer. Every StreamTick this loop pulls
    /// the audio that is due, meters it, sends it to the cue service and writes it to segments when
    /// recordMp3 is set. Underruns break the segment. When the stream ends on its own, the rest of
    /// the buffer is written and the decoder's explanation is thrown.
    /// </summary>
    private async Task CaptureFfmpegAsync(FfmpegDecoder decoder, TimeSpan buffer, CancellationToken ct, VideoSegmentWriter? video = null, bool recordMp3 = true)
    {
        // MinValue makes the first tick collect video at once.
        DateTime nextVideoPoll = DateTime.MinValue;
        using FfmpegDecoder _ = decoder;
        SampleConverter converter = new(WaveFormat.CreateIeeeFloatWaveFormat(_outRate, FfmpegCommand.Channels), Input.ChannelMode);
        PlayoutBuffer playout = new(_outRate, _outChannels, buffer);
        SegmentWriter? segments = recordMp3 ? new SegmentWriter(Input, _recordingsRoot, _segmentSink) : null;
        _playout = playout;
        _streamLog = decoder.Log;
        if (segments is not null) _segments = segments;
        _lastSoundUtc = _time.GetUtcNow().UtcDateTime;

        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task reader = Task.Run(() => ReadStreamAsync(decoder, converter, playout, stop.Token), CancellationToken.None);
        // Room for 2 s of output. At 48000 Hz stereo that is 192000 floats.
        float[] output = new float[_outRate * _outChannels * 2];
        bool everPlayed = false;
        try
        {
            // Also ends when the reader task finishes, meaning FFmpeg's output ended or failed.
            while (!ct.IsCancellationRequested && !reader.IsCompleted)
            {
                try { await Task.Delay(StreamTick, _time, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                DeviceFormat = StreamFormat(decoder.Log);
                DateTime nowUtc = _time.GetUtcNow().UtcDateTime;
                if (video is not null && nowUtc >= nextVideoPoll)
                {
                    nextVideoPoll = nowUtc + VideoPoll;
                    PollVideo(video);
                }
                PlayoutChunk chunk = playout.Pull(nowUtc, output);
                if (chunk.Frames > 0)
                {
                    everPlayed = true;
                    UpdateLevel(output, chunk.Frames * _outChannels, nowUtc);
                    _cue?.Write(Input.Id, output.AsSpan(0, chunk.Frames * _outChannels), _outRate, _outChannels);
                    segments?.Write(output, chunk.Frames, chunk.StartUtc);
                }
                if (chunk.Underrun)
                {
                    segments?.Break();
                    Volatile.Write(ref _peak, 0f);
                    _log.LogWarning("Buffer do stream esvaziou na entrada {Input}; aguardando encher de novo", Input.Name);
                }
                // While playing, UpdateLevel sets the state. Otherwise it is Recording if a
                // picture arrives, NoSignal if audio played before, and Starting if audio never
                // played.
                if (!playout.IsPlaying)
                    SetState(ImageArriving ? RecorderState.Recording : everPlayed ? RecorderState.NoSignal : RecorderState.Starting);
            }

            // Only when the stream ended on its own is the buffered audio written out. A stop
            // discards it.
            if (!ct.IsCancellationRequested)
            {
                PlayoutChunk rest = playout.Drain(output);
                while (rest.Frames > 0)
                {
                    segments?.Write(output, rest.Frames, rest.StartUtc);
                    rest = playout.Drain(output);
                }
            }
        }
        finally
        {
            segments?.Close();
            _playout = null;
            _streamLog = null;
            Volatile.Write(ref _peak, 0f);
            await stop.CancelAsync().ConfigureAwait(false);
        }

        // After a stop nothing is reported. Otherwise the reader's expected errors are ignored and
        // FFmpeg gets up to 5 s to exit before its log explains the end.
        if (ct.IsCancellationRequested) return;
        try { await reader.ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        using (CancellationTokenSource exitWait = new(TimeSpan.FromSeconds(5)))
        {
            try { await decoder.WaitForExitAsync().WaitAsync(exitWait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        throw new IOException(decoder.Log.Explain());
    }

    /// <summary>
    /// A failed collection is logged and the capture continues.
    /// </summary>
    private void PollVideo(VideoSegmentWriter video)
    {
        try { video.Poll(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Falha ao recolher o vídeo da entrada {Input}", Input.Name);
        }
    }

    /// <summary>
    /// Same carry handling as CaptureLocalVideoAsync, with no timing: frames go straight into the
    /// playout buffer. End of output or any of the listed exceptions ends the task quietly, and the
    /// main loop sees it through reader.IsCompleted.
    /// </summary>
    private static async Task ReadStreamAsync(FfmpegDecoder decoder, SampleConverter converter, PlayoutBuffer playout, CancellationToken ct)
    {
        byte[] bytes = new byte[65536];
        int carry = 0;
        float[] converted = [];
        try
        {
            while (true)
            {
                int read = await decoder.ReadAsync(bytes.AsMemory(carry), ct).ConfigureAwait(false);
                if (read == 0) return;
                read += carry;
                int whole = read - read % 8;
                int frames = converter.FrameCount(whole);
                Grow(ref converted, frames * converter.OutputChannels);
                converter.Convert(bytes.AsSpan(0, whole), converted);
                playout.Push(converted.AsSpan(0, frames * converter.OutputChannels));
                carry = read - whole;
                if (carry > 0) Buffer.BlockCopy(bytes, whole, bytes, 0, carry);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// For example "Captura · &lt;video&gt; · &lt;audio&gt; · &lt;encoder&gt;". While FFmpeg has
    /// reported neither format it reads "Captura · abrindo… · &lt;encoder&gt;".
    /// </summary>
    private static string CaptureFormat(FfmpegLog log, string? encoder)
    {
        List<string> parts = ["Captura"];
        if (log.VideoFormat is string videoFormat) parts.Add(videoFormat);
        if (log.Format is string audioFormat) parts.Add(audioFormat);
        if (parts.Count == 1) parts.Add("abrindo…");
        parts.Add(VideoFormat.EncoderName(encoder));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Shows "conectando…" until FFmpeg reports the audio format, and adds the station name when
    /// known.
    /// </summary>
    private static string StreamFormat(FfmpegLog log) =>
        "Stream · " + (log.Format ?? "conectando…") + (log.StationName is string station ? " · " + station : "");
}
