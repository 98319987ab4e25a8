namespace JaltaBex.Core.Alerts
{
    /// <summary>
    /// The configuration of the SMS sender: version, provider, the send, status and balance endpoints, type, key, the daily
    /// limit and the date it was last updated.
    /// </summary>
    public sealed record SmsConfig(int Versao, string Provedor, string Envio, string Situacao, string Saldo, int Tipo, string Chave, int LimiteDiario, DateOnly AtualizadoEm);
}
