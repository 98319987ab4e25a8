namespace JaltaBex.Matching;

/// <summary>
/// Regras de tempo da auditoria de testemunhais, que dependem da transcrição contínua.
/// </summary>
public static class LiveReadRules
{
    /// <summary>
    /// Quanto a transcrição contínua volta atrás para pôr em dia minutos pendentes. Um segmento
    /// pendente mais antigo que isso não será mais transcrito: a auditoria segue com o que já foi.
    /// </summary>
    public static readonly TimeSpan TranscriptionCatchUp = TimeSpan.FromHours(6);
}
