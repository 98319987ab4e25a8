namespace JaltaBex.Reporting;

/// <summary>Uma frase transcrita, em hora local.</summary>
public sealed record TranscriptPhrase(DateTime StartLocal, DateTime EndLocal, string Text);

/// <summary>O texto falado num minuto (o minuto em que cada frase começou).</summary>
public sealed record TranscriptMinute(DateTime MinuteLocal, string Text);

/// <summary>Junta as frases da transcrição minuto a minuto, como o relatório as mostra.</summary>
public static class TranscriptMinutes
{
    /// <summary>
    /// Cada frase entra no minuto em que começou (segundos zerados, o Kind mantido); as frases de um
    /// minuto são unidas por espaço, em ordem de início. Frases vazias ficam de fora.
    /// </summary>
    public static IReadOnlyList<TranscriptMinute> Build(IEnumerable<TranscriptPhrase> phrases) =>
        phrases
            .Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .GroupBy(p => new DateTime(p.StartLocal.Year, p.StartLocal.Month, p.StartLocal.Day,
                p.StartLocal.Hour, p.StartLocal.Minute, 0, p.StartLocal.Kind))
            .OrderBy(g => g.Key)
            .Select(g => new TranscriptMinute(g.Key,
                string.Join(" ", g.OrderBy(p => p.StartLocal).Select(p => p.Text.Trim()))))
            .ToList();
}
