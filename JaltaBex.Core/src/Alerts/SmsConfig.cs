using JaltaBex.Core.Licensing;

namespace JaltaBex.Core.Alerts
{
    /// <summary>
    /// The configuration of the SMS sender: version, provider, the send, status and balance endpoints, type, key, the daily
    /// limit and the date it was last updated.
    /// </summary>
    public sealed record SmsConfig(int Versao, string Provedor, string Envio, string Situacao, string Saldo, int Tipo, string Chave, int LimiteDiario, DateOnly AtualizadoEm)
    {
        /// <summary>
        /// Lê o arquivo publicado no site (<see cref="SmsConfigFile.FileName"/>): o envelope assinado, conferido com a chave
        /// pública do fabricante e decifrado com o segredo do produto (<see cref="LicenseKeys"/>). Qualquer vício levanta
        /// <see cref="SmsConfigException"/>.
        /// </summary>
        public static SmsConfig FromSiteJson(string json)
        {
            using var verifier = LicenseKeys.CreateVerifier();
            return SmsConfigFile.Open(json, verifier, LicenseKeys.ProductSecret);
        }
    }
}
