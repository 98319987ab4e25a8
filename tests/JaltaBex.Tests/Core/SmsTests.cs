/*
 * Covers SMS alert text and the signed SMS configuration file. SmsText normalizes phone numbers,
 * formats durations and builds a single-message alert. SmsConfigFile.Create signs the settings
 * with an ECDSA key and keeps the API key out of the plain JSON, readable only with the same
 * 32-byte secret. Open checks both the signature and the secret before returning an equal config.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using Xunit;

namespace JaltaBex.Tests.Core;

public class SmsTests
{
    [Theory]
    [InlineData("+55 (21) 98765-4321", "21987654321")]
    [InlineData("(21) 3876-4321", null)]
    public void NormalizePhone_keeps_only_mobiles(string typed, string? digits) => Assert.Equal(digits, SmsText.NormalizePhone(typed));

    [Theory]
    [InlineData(-5, "0s")]
    [InlineData(252, "4min12s")]
    [InlineData(3725, "1h02min")]
    public void Duration(int seconds, string text) => Assert.Equal(text, SmsText.Duration(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void Alert_is_gsm_ascii_and_fits_one_sms_by_shortening_the_name()
    {
        var since = new DateTime(2025, 3, 1, 14, 5, 9);
        // Accents and the emoji are stripped and the double space collapses, so the text stays
        // plain ASCII.
        Assert.Equal("AUDITOR DE MIDIA: Radio Sao Jose SEM SINAL (stream fora do ar) desde 14:05:09. PC Estudio 1.",
            SmsText.Alert("Rádio  São José 📻", AlertReason.Stream, since, "Estúdio 1"));
        // A 300-character name with an empty PC name: only the name is cut, so the whole text is
        // exactly 160 characters and the closing PC part is left off.
        var text = SmsText.Alert(new string('X', 300), AlertReason.None, since, "");
        Assert.Equal(160, text.Length);
        Assert.EndsWith("XX SEM SINAL (silencio) desde 14:05:09.", text);
    }

    static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
    static readonly SmsConfig Config = new(1, "smsdev", "https://api.example/send", "https://api.example/status",
        "https://api.example/balance", 9, "chave-secreta", 50, new DateOnly(2025, 3, 1));

    [Fact]
    public void Config_file_round_trips_without_the_key_in_clear()
    {
        using var key = ECDsa.Create();
        var json = SmsConfigFile.Create(Config, key, Secret);
        Assert.DoesNotContain("chave-secreta", json);
        Assert.Equal(Config, SmsConfigFile.Open(json, key, Secret));
        Assert.Equal("A configuração de SMS do site está inválida.",
            Assert.Throws<SmsConfigException>(() => SmsConfigFile.Open(json, key, new byte[32])).Message);
    }

    [Fact]
    public void Config_file_changed_after_signing_is_refused()
    {
        using var key = ECDsa.Create();
        var envelope = JsonNode.Parse(SmsConfigFile.Create(Config, key, Secret))!;
        // Editing the signed "dados" string after signing, here raising the daily limit from 50 to
        // 500, must make Open fail the signature check.
        envelope["dados"] = envelope["dados"]!.GetValue<string>().Replace("\"limiteDiario\":50", "\"limiteDiario\":500");
        Assert.Equal("A assinatura da configuração de SMS não confere: alerta por SMS desativado.",
            Assert.Throws<SmsConfigException>(() => SmsConfigFile.Open(envelope.ToJsonString(), key, Secret)).Message);
    }

    [Fact]
    public void Config_with_a_plain_http_endpoint_is_not_written() =>
        Assert.Equal("Endereço da API de SMS inválido.", Assert.Throws<ArgumentException>(() =>
            SmsConfigFile.Create(Config with { Envio = "http://api.example/send" }, ECDsa.Create(), Secret)).Message);
}
