/*
 * Writes and reads the signed SMS configuration file. Create validates the config, encrypts the
 * API key with AES-GCM under a key derived by HKDF from the product secret, serializes the fields
 * to a JSON string and signs that exact string with ECDSA over SHA-256. It then wraps the string
 * and its Base64 signature in an indented envelope. Open reverses the order: it checks the
 * signature over the stored string first, then parses, decrypts and validates, so a hand-edited
 * file is refused before any field is trusted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JaltaBex.Core.Alerts;

/// <summary>
/// Arquivo de configuração do SMS: o segredo da SMS Dev só sai dali cifrado (AES-GCM,
/// chave derivada por HKDF do segredo do produto) e o conjunto inteiro é assinado pela
/// chave ECDSA da instalação.
/// </summary>
public static class SmsConfigFile
{
    public const string FileName = "jaltabex-sms.json";

    /// <summary>
    /// The HKDF info label is part of the key derivation. Changing it yields a different key, so
    /// files written before the change would fail to decrypt.
    /// </summary>
    private const string Info = "JaltaBex.Sms.v1";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly JsonSerializerOptions Indented = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Dados keeps the inner JSON as text, so the signature covers the exact bytes written rather
    /// than a re-serialization that could differ in spacing or order.
    /// </summary>
    private sealed record Envelope(string Dados, string Assinatura);

    private sealed record Data(int Versao, string Provedor, string Envio, string Situacao,
        string Saldo, int Tipo, string ChaveCifrada, int LimiteDiario, DateOnly AtualizadoEm);

    /// <summary>Serializa e assina a configuração.</summary>
    public static string Create(SmsConfig config, ECDsa signer, byte[] productSecret)
    {
        Validate(config);
        string dados = JsonSerializer.Serialize(new Data(config.Versao, config.Provedor, config.Envio,
            config.Situacao, config.Saldo, config.Tipo, Encrypt(config.Chave, productSecret),
            config.LimiteDiario, config.AtualizadoEm), Json);
        byte[] sig = signer.SignData(Encoding.UTF8.GetBytes(dados), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new Envelope(dados, Convert.ToBase64String(sig)), Indented);
    }

    /// <summary>Verifica a assinatura, decifra e valida. Qualquer vício levanta.</summary>
    public static SmsConfig Open(string json, ECDsa verifier, byte[] productSecret)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, Json)
                ?? throw new JsonException();
            if (!verifier.VerifyData(Encoding.UTF8.GetBytes(envelope.Dados),
                    Convert.FromBase64String(envelope.Assinatura), HashAlgorithmName.SHA256))
            {
                // SmsConfigException is not among the filtered types below, so this message
                // reaches the caller unchanged instead of being replaced by the generic one.
                throw new SmsConfigException("A assinatura da configuração de SMS não confere: alerta por SMS desativado.", null);
            }
            var d = JsonSerializer.Deserialize<Data>(envelope.Dados, Json) ?? throw new JsonException();
            var config = new SmsConfig(d.Versao, d.Provedor, d.Envio, d.Situacao, d.Saldo,
                d.Tipo, Decrypt(d.ChaveCifrada, productSecret), d.LimiteDiario, d.AtualizadoEm);
            // Validation repeats after decryption, so a correctly signed file with a non-https
            // endpoint or an out-of-range limit is still rejected.
            Validate(config);
            return config;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NotSupportedException
            or ArgumentException or CryptographicException)
        {
            // Malformed JSON, bad Base64, failed validation and a GCM tag mismatch all end here as
            // one generic error, with the cause kept as the inner exception.
            throw new SmsConfigException("A configuração de SMS do site está inválida.", ex);
        }
    }

    private static void Validate(SmsConfig c)
    {
        if (c.Provedor != "smsdev") throw new ArgumentException("Provedor de SMS desconhecido.");
        foreach (string url in new[] { c.Envio, c.Situacao, c.Saldo })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("Endereço da API de SMS inválido.");
        }
        if (string.IsNullOrWhiteSpace(c.Chave) || c.Chave.Length > 128)
            throw new ArgumentException("Chave da SMS Dev inválida.");
        // Accepts 1 to 1000 inclusive. Zero, negative values and 1001 are rejected.
        if (c.LimiteDiario is < 1 or > 1000) throw new ArgumentException("Limite diário inválido.");
    }

    private static byte[] Key(byte[] productSecret)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, productSecret, 32, null, Encoding.UTF8.GetBytes(Info));

    /// <summary>AES-GCM: nonce + tag + texto cifrado, em base64.</summary>
    private static string Encrypt(string text, byte[] productSecret)
    {
        // A fresh random 12-byte nonce on every call means the same key never encrypts to the same
        // text twice.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plain = Encoding.UTF8.GetBytes(text);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using var aes = new AesGcm(Key(productSecret), 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        // The layout is a 12-byte nonce, a 16-byte tag, then a ciphertext as long as the UTF-8
        // plaintext. A 10-byte key therefore becomes a 38-byte blob before Base64.
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    private static string Decrypt(string base64, byte[] productSecret)
    {
        byte[] blob = Convert.FromBase64String(base64);
        // At least one ciphertext byte must follow the 28 bytes of nonce and tag. A shorter blob
        // counts as a format error.
        if (blob.Length <= 12 + 16) throw new FormatException();
        byte[] plain = new byte[blob.Length - 28];
        using var aes = new AesGcm(Key(productSecret), 16);
        // With a different product secret the derived key changes and the tag check fails, which
        // throws a CryptographicException caught in Open.
        aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
