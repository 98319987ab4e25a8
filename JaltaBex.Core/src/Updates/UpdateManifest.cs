using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JaltaBex.Core.Updates;

/// <summary>
/// O manifesto de atualização: um JSON com os dados da versão (<see cref="UpdateInfo"/>, em base64) e a
/// assinatura ECDSA SHA-256 do fabricante sobre eles.
/// </summary>
public static class UpdateManifest
{
    private sealed record Envelope(
        [property: JsonPropertyName("dados")] string? Dados,
        [property: JsonPropertyName("assinatura")] string? Assinatura);

    /// <summary>Confere a assinatura e lê a versão publicada. Lança <see cref="UpdateException"/> com o motivo.</summary>
    public static UpdateInfo Open(string json, ECDsa verifier)
    {
        byte[] payload;
        byte[] signature;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json);
            payload = Convert.FromBase64String(envelope?.Dados ?? throw new FormatException());
            signature = Convert.FromBase64String(envelope.Assinatura ?? throw new FormatException());
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new UpdateException("O manifesto de atualização está danificado.", ex);
        }
        if (!verifier.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            throw new UpdateException("A assinatura do manifesto de atualização não confere: atualização recusada.", null);
        }
        try
        {
            var info = JsonSerializer.Deserialize<UpdateInfo>(Encoding.UTF8.GetString(payload));
            if (info is null || !Version.TryParse(info.Versao, out _) || info.Tamanho <= 0
                || info.Sha256 is not { Length: 64 } || string.IsNullOrWhiteSpace(info.Instalador)
                || Path.GetFileName(info.Instalador) != info.Instalador)
            {
                throw new UpdateException("O manifesto de atualização está incompleto.", null);
            }
            return info with { Novidades = info.Novidades ?? [] };
        }
        catch (JsonException ex)
        {
            throw new UpdateException("O manifesto de atualização está danificado.", ex);
        }
    }

    /// <summary>Se <paramref name="published"/> é uma versão maior que <paramref name="installed"/> ("1.10.0" &gt; "1.9.3").</summary>
    public static bool IsNewer(string published, string installed) =>
        Version.TryParse(published, out var p) && Version.TryParse(installed, out var i) && Normalize(p) > Normalize(i);

    // "1.4" e "1.4.0" são a mesma versão: componentes ausentes contam como zero.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
