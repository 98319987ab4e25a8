/*
 * Builds the display text for the audit screens. StatusText turns a schedule item into a status
 * label, a style kind and a detail line, using its audit result when one exists and otherwise its
 * timing against the current UTC moment. StreamSourceRowViewModel wraps a source summary as a
 * table row. Its constructor fills the observable media and test fields from values stored on the
 * source. ApplyMedia and ApplyLastTest are public, so later results can refresh those same fields.
 */
using System.Windows;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Texto de status do card de um item, conforme o momento atual.</summary>
public static class StatusText
{
    /// <summary>
    /// A stored result always decides the label, and any unrecognised status falls back to "Erro".
    /// Without a result, an item whose scheduled UTC time has arrived reads as being checked;
    /// otherwise it is still waiting.
    /// </summary>
    public static (string Text, string Kind) For(ScheduleItem item, DateTime nowUtc)
    {
        if (item.Result is { } r)
            return r.Status switch
            {
                AuditStatus.Aired => ("Veiculado", "ok"),
                AuditStatus.OffSchedule => ("Fora do horário", "warn"),
                AuditStatus.Partial => ("Parcial", "warn"),
                AuditStatus.BelowMinimum => ("Abaixo do mínimo", "warn"),
                AuditStatus.NotAired => ("Não veiculado", "error"),
                AuditStatus.NoRecording => (item.AudioInput?.IsVideoOnly == true ? "Sem áudio para auditar" : "Sem gravação", "idle"),
                _ => ("Erro", "error"),
            };
        if (item.ScheduledUtc <= nowUtc) return ("Verificando", "info");
        return ("Aguardando", "idle");
    }

    /// <summary>Linha de detalhe (termômetro), abaixo do status.</summary>
    public static string Detail(ScheduleItem item, DateTime nowUtc)
    {
        if (item.Result is { } r) return r.Message ?? "";
        // A missing spot counts as zero seconds when the check times are worked out.
        var durationSeconds = item.Spot?.DurationSeconds ?? 0;
        var first = AuditRules.FirstCheckUtc(item, durationSeconds).ToLocalTime();
        var final = AuditRules.FinalCheckUtc(item, durationSeconds).ToLocalTime();
        // The first check time is converted back to UTC for the comparison, and the local value is
        // used only for the HH:mm text. Before that moment the line gives the first check time;
        // after it, the final one.
        return nowUtc < first.ToUniversalTime()
            ? $"Verificação às {first:HH:mm}"
            : $"Não achado na tolerância; verificação final às {final:HH:mm}";
    }
}

/// <summary>Uma linha da tabela de fontes.</summary>
public partial class StreamSourceRowViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture makes the date and time separators in the test text independent of the
    /// machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public StreamSourceRowViewModel(StreamSourceSummary summary)
    {
        Source = summary.Source;
        UsedByList = summary.UsedBy;
        ApplyLastTest(Source.LastTestOk, Source.LastTestMessage, Source.LastTestUtc);
        ApplyMedia(Source.MediaKind, Source.MediaInfo);
    }

    /// <summary>Coluna "Mídia": qualidade (YouTube/HLS), tipo do conteúdo e informação adicional.</summary>
    public void ApplyMedia(StreamMediaKind kind, string? info)
    {
        // YouTube sources show "melhor" or the enum cast to int with a "p" suffix. HLS URLs show
        // the short video-quality text, and other URLs get no prefix.
        var quality = Source.IsYouTube
            ? "YouTube (" + (Source.YouTubeQuality == YouTubeQuality.Best ? "melhor" : $"{(int)Source.YouTubeQuality}p") + ") · "
            : StreamSourcesViewModel.IsHls(Source.Url)
                ? "HLS (" + StreamQuality.ShortText(Source.VideoQuality) + ") · "
                : "";
        // The info part is appended only when non-null, so for example "Áudio" stays bare, while
        // info "x" yields "Áudio · x".
        Media = quality + StreamSource.MediaKindText(kind) + (info == null ? "" : " · " + info);
        MediaGlyph = kind switch
        {
            StreamMediaKind.Audio => "\uE8D6", // nota
            StreamMediaKind.AudioVideo or StreamMediaKind.Video => "\uE714", // filme
            _ => "\uE9CE", // globo
        };
    }

    public StreamSource Source { get; }
    public IReadOnlyList<string> UsedByList { get; }

    [ObservableProperty] private string _media = "";
    [ObservableProperty] private string _mediaGlyph = "";
    public string Name => Source.Name;
    public string Url => Source.Url;

    /// <summary>Sem autenticação · Usuário x · sem senha · Usuário x · com senha.</summary>
    public string Access
    {
        get
        {
            // Without a username the source counts as unauthenticated, whatever the password
            // holds.
            if (Source.Username == null) return "Sem autenticação";
            return "Usuário " + Source.Username
                + (Source.ProtectedPassword == null ? " · sem senha" : " · com senha");
        }
    }

    public string Buffer => $"{Source.BufferSeconds} s";

    /// <summary>Lista das entradas em que a fonte é usada, separadas por vírgula; nenhuma se vazia.</summary>
    public string UsedBy => UsedByList.Count == 0 ? "Nenhuma entrada" : string.Join(", ", UsedByList);

    /// <summary>Excluir só quando nenhuma entrada usa a fonte.</summary>
    public bool CanDelete => UsedByList.Count == 0;

    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private string _testText = "";
    [ObservableProperty] private string _testKind = "idle";
    [ObservableProperty] private string? _testDetail;

    /// <summary>
    /// A null ok means the source was never tested. A null timestamp leaves the time empty after
    /// "OK · ".
    /// </summary>
    public void ApplyLastTest(bool? ok, string? message, DateTime? whenUtc)
    {
        (TestText, TestKind) = ok switch
        {
            true => ("OK · " + whenUtc?.ToLocalTime().ToString("dd/MM HH:mm", PtBr), "ok"),
            false => ("Falhou · " + whenUtc?.ToLocalTime().ToString("dd/MM HH:mm", PtBr), "error"),
            _ => ("Não testada", "idle"),
        };
        // The detail is overwritten even with null, which clears any message left from an earlier
        // test.
        TestDetail = message;
    }
}
