using System.Text;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.Extensions.Logging;
using Whisper.net;
using Whisper.net.Ggml;

namespace JaltaBex.Transcription;

/// <summary>
/// Fala → texto, com <b>whisper.cpp</b> (Whisper.net) totalmente em processo.
///
/// <para>O modelo (<c>tiny</c>, <c>base</c> ou <c>small</c>, escolhido nas
/// Configurações) é baixado no primeiro uso e guardado em
/// <see cref="ModelsFolder"/>.</para>
///
/// <para>O áudio vai <b>já como PCM de 16 kHz mono</b> (ver <see cref="SampleRate"/>).</para>
/// </summary>
public sealed class TranscriptionService : IPhraseTranscriber, IDisposable
{
    /// <summary>
    /// Taxa que o modelo do Whisper espera (16 kHz mono, float). Entregar o áudio
    /// <b>já nessa taxa</b> dispensa o resample dentro do whisper.cpp.
    /// </summary>
    public const int SampleRate = 16000;

    /// <summary>
    /// Probabilidade de "nenhuma fala" acima da qual o trecho é descartado: é o
    /// que mantém trilha, vinheta e silêncio <b>fora</b> do resultado.
    /// </summary>
    private const float NoSpeechThreshold = 0.6f;

    /// <summary>
    /// Each Id must match a case in ToGgml and names the file ggml-{Id}.bin under ModelsFolder.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> Models =
    [
        ("tiny", "Tiny · ~75 MB · mais rápido, menos preciso"),
        ("base", "Base · ~142 MB · equilíbrio (recomendado)"),
        ("small", "Small · ~466 MB · mais preciso, mais lento"),
    ];

    private readonly SettingsService _settings;
    private readonly ScheduleService _schedule;
    private readonly RecordingWindowLoader _loader;
    private readonly ILogger<TranscriptionService> _logger;
    /// <summary>Uma transcrição de cada vez sobre a mesma fábrica.</summary>
    private readonly SemaphoreSlim _gate;
    private WhisperFactory? _factory;
    private string? _factoryModel;

    public TranscriptionService(SettingsService settings, ScheduleService schedule,
        RecordingWindowLoader loader, ILogger<TranscriptionService> log)
    {
        _settings = settings;
        _schedule = schedule;
        _loader = loader;
        _logger = log;
        _gate = new SemaphoreSlim(1, 1);
    }

    public static string ModelsFolder
        => Path.Combine(DataPaths.AppDataFolder, "models");

    /// <summary>
    /// For example "base" gives models/ggml-base.bin under the app data folder.
    /// </summary>
    public static string ModelPath(string model) => Path.Combine(ModelsFolder, $"ggml-{model}.bin");

    public static bool IsModelAvailable(string model) => File.Exists(ModelPath(model));

    /// <summary>Baixa o modelo para <see cref="ModelsFolder"/>, relatando o progresso em bytes.</summary>
    public async Task DownloadModelAsync(string model, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ModelsFolder);
        var target = ModelPath(model);
        var partial = target + ".part";

        try
        {
            await using (var source = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(ToGgml(model), QuantizationType.NoQuantization, ct))
            await using (var file = File.Create(partial))
            {
                // 1 MB por leitura.
                var buffer = new byte[1 << 20];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    total += read;
                    progress?.Report(total);
                }
            }

            // The file reaches the final name only after both streams are closed, so
            // IsModelAvailable never sees a partial download.
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception ex)
        {
            // Download cortado no meio deixa o .part pela metade — apaga.
            _logger.LogWarning(ex, "Falha ao baixar o modelo de transcrição {Model}", model);
            // Only an IOException from deleting is ignored, so the download failure is what gets
            // rethrown.
            try { File.Delete(partial); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Transcreve áudio já em PCM float 16 kHz mono e devolve o texto, com o tempo
    /// no começo de cada frase.
    /// </summary>
    public async Task<string> TranscribeAsync(float[] samples, CancellationToken ct = default)
    {
        var phrases = await TranscribePhrasesAsync(samples, ct);

        // [mm:ss] no início de cada frase: ajuda a localizar na gravação sem
        // reprocessar.
        var sb = new StringBuilder();
        foreach (var phrase in phrases)
        {
            // "mm" is the minutes part only, so 1:02:05 shows as [02:05].
            sb.Append('[').Append(phrase.Start.ToString(@"mm\:ss")).Append("] ").AppendLine(phrase.Text);
        }

        // Drops the line break after the last phrase; no phrases gives an empty string.
        return sb.ToString().TrimEnd();
    }

    /// <inheritdoc/>
    public async Task<bool> IsReadyAsync(CancellationToken ct = default)
    {
        var s = await _settings.GetAsync(ct);
        return IsModelAvailable(s.TranscriptionModel);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<TranscribedPhrase>> TranscribePhrasesAsync(float[] samples, CancellationToken ct = default)
    {
        var model = (await _settings.GetAsync(ct)).TranscriptionModel;
        // Checked before waiting on the gate, so a missing model fails without queuing.
        if (!File.Exists(ModelPath(model)))
            throw new InvalidOperationException(
                "O modelo de transcrição não foi baixado. Baixe-o em Configurações.");

        // Kept outside the try, so a cancelled wait does not release a slot it never took.
        await _gate.WaitAsync(ct);
        try
        {
            // Fábrica reaproveitada entre chamadas: só recarrega o modelo quando ele
            // de fato mudou.
            if (_factory == null || _factoryModel != model)
            {
                // Safe to dispose here because the gate keeps other calls off the old factory.
                _factory?.Dispose();
                _factory = WhisperFactory.FromPath(ModelPath(model));
                _factoryModel = model;
            }

            await using var processor = _factory.CreateBuilder()
                .WithLanguage("pt")
                .WithThreads(Math.Max(1, Environment.ProcessorCount / 2))
                .WithNoSpeechThreshold(NoSpeechThreshold)
                .Build();

            var phrases = new List<TranscribedPhrase>();
            await foreach (var segment in processor.ProcessAsync(samples, ct))
            {
                var text = segment.Text.Trim();
                // Segments that still come back with a no-speech probability above the threshold,
                // or with blank text, are dropped.
                if (text.Length == 0 || segment.NoSpeechProbability > NoSpeechThreshold) continue;

                phrases.Add(new TranscribedPhrase(segment.Start, segment.End, text));
            }

            return phrases;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// O pedaço de um item: o <b>spot detectado</b> quando há, senão a janela
    /// temporal estrita (via <see cref="AuditRules.StrictWindow"/>).
    /// </summary>
    public static (DateTime Start, DateTime End) ClipFor(ScheduleItem item)
    {
        // Without a spot the duration is 0, so a detected clip starts and ends at the same
        // instant.
        var duration = item.Spot?.DurationSeconds ?? 0;
        // A detection time takes precedence over the scheduled window.
        if (item.Result?.DetectedUtc is { } detected)
            return (detected, detected.AddSeconds(duration));

        return AuditRules.StrictWindow(item, duration);
    }

    /// <summary>
    /// Busca o áudio do item, transcreve e grava em <see cref="AuditResult.Transcript"/>.
    /// Devolve o texto.
    /// </summary>
    public async Task<string> TranscribeResultAsync(ScheduleItem item, CancellationToken ct = default)
    {
        // Throws before any audio is loaded; the transcript is saved against this result.
        var result = item.Result ?? throw new ArgumentException("O item ainda não foi auditado.", nameof(item));
        var (start, end) = ClipFor(item);

        var settings = await _settings.GetAsync(ct);
        var window = await _loader.LoadAsync(item.AudioInputId, start, end, settings.RecordingsRoot, SampleRate, ct);

        var text = await TranscribeAsync(window.Samples, ct);
        // Keeps the saved transcript from being empty when nothing was recognized.
        if (text.Length == 0) text = "(sem fala reconhecida)";

        await _schedule.SaveTranscriptAsync(result.Id, text, ct);
        _logger.LogInformation("Transcrição gravada para o item {Id}", item.Id);
        return text;
    }

    /// <summary>
    /// Any unknown id downloads the Base model.
    /// </summary>
    private static GgmlType ToGgml(string model) => model switch
    {
        "tiny" => GgmlType.Tiny,
        "small" => GgmlType.Small,
        _ => GgmlType.Base,
    };

    public void Dispose()
    {
        _factory?.Dispose();
    }
}
