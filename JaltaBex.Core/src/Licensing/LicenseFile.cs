using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// O arquivo de licença: um JSON com os dados (<see cref="LicenseData"/>, em base64) e a assinatura ECDSA
/// P-256/SHA-256 do fabricante sobre o segredo do produto seguido desses dados.
/// </summary>
public static class LicenseFile
{
    private sealed record Envelope(
        [property: JsonPropertyName("dados")] string? Dados,
        [property: JsonPropertyName("assinatura")] string? Assinatura);

    /// <summary>
    /// Confere a assinatura, lê os dados e confere que a licença é deste computador. Lança
    /// <see cref="LicenseException"/> com o motivo da recusa.
    /// </summary>
    public static LicenseData Open(byte[] bytes, MachineIdentity machine, ECDsa verifier, byte[] productSecret)
    {
        byte[] payload;
        byte[] signature;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(bytes);
            payload = Convert.FromBase64String(envelope?.Dados ?? throw new FormatException());
            signature = Convert.FromBase64String(envelope.Assinatura ?? throw new FormatException());
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new LicenseException("O arquivo não é uma licença do Auditor de Mídia (ou está danificado).", ex);
        }

        var message = new byte[productSecret.Length + payload.Length];
        productSecret.CopyTo(message, 0);
        payload.CopyTo(message, productSecret.Length);
        if (!verifier.VerifyData(message, signature, HashAlgorithmName.SHA256))
        {
            throw new LicenseException("A assinatura da licença não confere: o arquivo não foi emitido pela Calrevik Digital ou foi alterado.");
        }

        LicenseData? data;
        try
        {
            data = JsonSerializer.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload));
        }
        catch (JsonException ex)
        {
            throw new LicenseException("Os dados da licença estão danificados.", ex);
        }
        if (data is null || data.MaxEntradas < 1 || data.Validade < data.Inicio)
        {
            throw new LicenseException("Os dados da licença estão incompletos.");
        }
        if (!string.Equals(data.Maquina, machine.Code, StringComparison.OrdinalIgnoreCase))
        {
            throw new LicenseException($"Esta licença é de outro computador ({data.Maquina}); o código deste é {machine.Code}.");
        }
        return data;
    }
}
