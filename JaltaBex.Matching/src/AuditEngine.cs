using System.Globalization;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Matching;

/// <summary>
/// Audita um horário da grade de um spot gravado: procura a impressão digital do spot no áudio
/// gravado da janela do horário e grava o <see cref="AuditResult"/>. Primeiro na janela estrita
/// (horário ± tolerância); se o spot não estiver lá, a rodada final olha a janela estendida
/// (<see cref="AuditRules.ExtendedWindow"/>), que é onde aparece o spot fora do horário.
/// </summary>
public sealed class AuditEngine
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SettingsService _settings;
    private readonly FingerprintService _fingerprints;
    private readonly RecordingWindowLoader _loader;
    private readonly ScheduleService _schedule;
    private readonly ILogger<AuditEngine> _log;

    public AuditEngine(SettingsService settings, FingerprintService fingerprints, RecordingWindowLoader loader,
        ScheduleService schedule, ILogger<AuditEngine> log)
    {
        _settings = settings;
        _fingerprints = fingerprints;
        _loader = loader;
        _schedule = schedule;
        _log = log;
    }

    /// <summary>
    /// Audita o horário (com <see cref="ScheduleItem.Spot"/> carregado) nas gravações da entrada.
    /// Fora da rodada final só o "veiculado" é gravado — o resto pode mudar com a janela estendida
    /// — e o retorno é nulo.
    /// </summary>
    public async Task<AuditResult?> AuditAsync(ScheduleItem item, bool final, CancellationToken ct = default)
    {
        var spot = item.Spot ?? throw new ArgumentException("O horário precisa vir com o spot.", nameof(item));
        var settings = await _settings.GetAsync(ct);
        var (from, to) = final
            ? AuditRules.ExtendedWindow(item, spot.DurationSeconds)
            : AuditRules.StrictWindow(item, spot.DurationSeconds);
        var window = await _loader.LoadAsync(item.AudioInputId, from, to, settings.RecordingsRoot,
            FingerprintService.SampleRate, ct);
        var print = await _fingerprints.GetSpotHashesAsync(spot, settings.SpotsRoot, ct);

        var result = await Task.Run(() => Evaluate(item, spot.DurationSeconds, print, window), ct);
        if (!final && result.Status != AuditStatus.Aired) return null;
        await _schedule.SaveResultAsync(result, ct);
        _log.LogInformation("Auditoria: {Spot} de {When:dd/MM HH:mm:ss} → {Status}", spot.Code,
            item.ScheduledUtc.ToLocalTime(), result.Status);
        return result;
    }

    /// <summary>
    /// Audita o horário num áudio já decodificado (mono em <see cref="FingerprintService.SampleRate"/>)
    /// e grava o resultado.
    /// </summary>
    public async Task<AuditResult> AuditAsync(ScheduleItem item, RecordingWindow window, CancellationToken ct = default)
    {
        var spot = item.Spot ?? throw new ArgumentException("O horário precisa vir com o spot.", nameof(item));
        var settings = await _settings.GetAsync(ct);
        var print = await _fingerprints.GetSpotHashesAsync(spot, settings.SpotsRoot, ct);
        var result = Evaluate(item, spot.DurationSeconds, print, window);
        await _schedule.SaveResultAsync(result, ct);
        return result;
    }

    /// <summary>
    /// O veredito: onde o spot foi achado na janela, quanto dele e quanto da janela estrita tinha
    /// gravação, classificados por <see cref="AuditRules.Classify"/>.
    /// </summary>
    public static AuditResult Evaluate(ScheduleItem item, double spotSeconds, AudioPrint spot, RecordingWindow window)
    {
        var strict = AuditRules.StrictWindow(item, spotSeconds);
        var recorded = window.RecordedFraction(strict.From, strict.To);
        var windowEnd = window.StartUtc + TimeSpan.FromSeconds((double)window.Samples.Length / window.SampleRate);

        // Sem nenhum segundo gravado não há o que procurar.
        PrintMatch? match = null;
        if (window.RecordedFraction(window.StartUtc, windowEnd) > 0)
        {
            var found = spot.FindIn(AudioPrint.Compute(window.Samples));
            if (found.Count > 0) match = found[0];
        }

        DateTime? detected = match is { } m ? window.StartUtc + TimeSpan.FromSeconds(m.OffsetSeconds) : null;
        double? offset = detected is { } d ? Math.Round((d - item.ScheduledUtc).TotalSeconds, 2) : null;
        double? coverage = match is { } c ? Math.Round(c.Coverage, 3) : null;
        var status = AuditRules.Classify(offset, coverage, item.ToleranceSeconds, recorded);
        // Achado abaixo da cobertura mínima não conta como veiculação: nada de instante.
        var aired = status is AuditStatus.Aired or AuditStatus.OffSchedule or AuditStatus.Partial;

        return new AuditResult
        {
            ScheduleItemId = item.Id,
            Status = status,
            DetectedUtc = aired ? detected : null,
            DetectedEndUtc = aired ? detected!.Value + TimeSpan.FromSeconds(spotSeconds) : null,
            OffsetSeconds = aired ? offset : null,
            Coverage = coverage,
            Confidence = match is { } k ? Math.Round(k.Confidence, 3) : null,
            RecordedFraction = Math.Round(recorded, 3),
            Message = Describe(status, offset, coverage, recorded, item.ToleranceSeconds),
            AuditedUtc = DateTime.UtcNow,
        };
    }

    private static string Describe(AuditStatus status, double? offset, double? coverage, double recorded, int tolerance) => status switch
    {
        AuditStatus.Aired => $"Veiculado {FormatOffset(offset!.Value)} ({coverage!.Value.ToString("P0", PtBr)} do spot).",
        AuditStatus.OffSchedule => $"Veiculado fora do horário: {FormatOffset(offset!.Value)}, tolerância de {tolerance} s.",
        AuditStatus.Partial => $"Veiculado em parte: {coverage!.Value.ToString("P0", PtBr)} do spot, {FormatOffset(offset!.Value)}.",
        AuditStatus.NotAired => "Spot não encontrado na gravação do horário.",
        AuditStatus.NoRecording => $"Sem gravação suficiente: só {recorded.ToString("P0", PtBr)} da janela foi gravada.",
        _ => "",
    };

    /// <summary>
    /// A diferença entre o ar e o horário: "no horário" abaixo de meio segundo, senão com sinal
    /// (+ atrasado, − adiantado): "+7,5 s", "−2min05s".
    /// </summary>
    public static string FormatOffset(double seconds)
    {
        var abs = Math.Abs(seconds);
        if (abs < 0.5) return "no horário";
        var sign = seconds > 0 ? "+" : "−";
        var whole = (int)Math.Round(abs);
        return sign + (abs < 60 ? abs.ToString("0.#", PtBr) + " s" : $"{whole / 60}min{whole % 60:00}s");
    }
}
