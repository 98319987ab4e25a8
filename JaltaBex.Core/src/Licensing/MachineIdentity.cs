using System.Security.Cryptography;
using System.Text;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// O código deste computador, a que a licença fica presa, e de onde ele veio. HD, SSD e placa de rede não
/// entram: trocá-los não muda o código.
/// </summary>
/// <param name="Code">Código mostrado na tela e enviado ao servidor (XXXX-XXXX-XXXX-XXXX).</param>
/// <param name="Source">A peça que identificou a máquina ("serial da placa-mãe", "UUID do sistema"...).</param>
/// <param name="IsWeak">A máquina não informa número de série: o código vem só do processador.</param>
public sealed record MachineIdentity(string Code, string Source, bool IsWeak)
{
    // Valores de fábrica que não identificam nada (placas genéricas repetem os mesmos).
    private static readonly string[] Placeholders =
    [
        "to be filled by o.e.m.", "default string", "system serial number", "not applicable", "not specified",
        "none", "n/a", "na", "0", "123456789", "base board serial number", "chassis serial number", "oem",
        "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
        "03000200-0400-0500-0006-000700080009",
    ];

    /// <summary>Escolhe a peça mais estável que a máquina informa, nesta ordem: placa-mãe, UUID, BIOS, processador.</summary>
    public static MachineIdentity From(MachineComponents c)
    {
        if (Real(c.BoardSerial) is { } board)
            return Make("serial da placa-mãe", false, c.BoardManufacturer, c.BoardProduct, board);
        if (Real(c.SystemUuid) is { } uuid)
            return Make("UUID do sistema", false, uuid);
        if (Real(c.BiosSerial) is { } bios)
            return Make("serial da BIOS", false, c.BiosManufacturer, bios);
        return Make("processador", true, c.CpuProcessorId, c.CpuName);
    }

    private static string? Real(string? value)
    {
        var v = value?.Trim();
        if (string.IsNullOrEmpty(v) || Placeholders.Contains(v.ToLowerInvariant()))
            return null;
        // Séries feitas só de um caractere repetido ("0000000", "xxxxxx") também são de fábrica.
        return v.All(ch => ch == v[0]) ? null : v;
    }

    private static MachineIdentity Make(string source, bool weak, params string?[] parts)
    {
        var text = "AM1|" + source + "|" + string.Join("|", parts.Select(p => p?.Trim().ToUpperInvariant() ?? ""));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new StringBuilder(19);
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) code.Append('-');
            code.Append(alphabet[hash[i] % alphabet.Length]);
        }
        return new MachineIdentity(code.ToString(), source, weak);
    }
}
