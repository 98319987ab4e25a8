using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using JaltaBex.Core.Entities;

namespace JaltaBex.Core.Alerts;

/// <summary>
/// Monta as mensagens do alerta por SMS. Só GSM-7, sem emoji nem acento, para que cada
/// aviso caiba numa SMS.
/// </summary>
public static partial class SmsText
{
    /// <summary>Tamanho de uma SMS GSM-7; texto maior vira SMS concatenada.</summary>
    public const int MaxLength = 160;

    /// <summary>
    /// Eighteen characters taken from every alert's 160-character budget.
    /// </summary>
    private const string Head = "AUDITOR DE MIDIA: ";

    /// <summary>
    /// Eleven digits: two-digit area code with no zero, then 9, then eight digits.
    /// </summary>
    [GeneratedRegex(@"^[1-9][1-9]9\d{8}$")]
    private static partial Regex Mobile();

    /// <summary>Devolve os 11 dígitos do celular, DDD+9, ou null quando não é um celular.</summary>
    public static string? NormalizePhone(string? text)
    {
        // Every non-digit is dropped, so "+55 (21) 90000-1234" becomes "5521900001234".
        string digits = new([.. (text ?? "").Where(char.IsAsciiDigit)]);
        // Only a 13-digit number starting with 55 loses the country code; 55 on a shorter number
        // is read as the area code.
        if (digits.Length == 13 && digits.StartsWith("55", StringComparison.Ordinal))
            digits = digits[2..];
        return Mobile().IsMatch(digits) ? digits : null;
    }

    /// <summary>Celular formatado: (21) 90000-1234.</summary>
    public static string FormatPhone(string phone)
    {
        string? digits = NormalizePhone(phone);
        // Input that is not a mobile comes back unchanged rather than throwing.
        return digits is null ? phone : $"({digits[..2]}) {digits[2..7]}-{digits[7..]}";
    }

    /// <summary>Motivo do corte, sem acento (GSM-7).</summary>
    public static string Reason(AlertReason reason) => reason switch
    {
        AlertReason.Stream => "stream fora do ar",
        AlertReason.Source => "falha na fonte de audio",
        AlertReason.NoImage => "sem imagem",
        AlertReason.Black => "tela preta",
        AlertReason.Frozen => "imagem congelada",
        _ => "silencio"
    };

    /// <summary>
    /// Falha confirmada. <paramref name="input"/> é o nome legível da entrada;
    /// <paramref name="pc"/> é o identificador da máquina, que entra no fim quando não é vazio.
    /// </summary>
    public static string Alert(string input, AlertReason reason, DateTime sinceLocal, string pc)
        => Fit(input, $" SEM SINAL ({Reason(reason)}) desde {sinceLocal:HH:mm:ss}."
            + (pc.Length > 0 ? " PC " + Cut(Ascii(pc), 20) + "." : ""));

    public static string Reminder(string input, DateTime sinceLocal, TimeSpan duration)
        => Fit(input, $" CONTINUA SEM SINAL desde {sinceLocal:HH:mm} ({Duration(duration)}).");

    public static string Recovery(string input, DateTime backLocal, TimeSpan duration)
        => Fit(input, $" voltou as {backLocal:HH:mm:ss} (sem sinal por {Duration(duration)}).");

    public static string Test(string pc)
        => Cut("AUDITOR DE MIDIA: teste de alerta por SMS. Se chegou, os alertas estao funcionando."
            + (pc.Length > 0 ? " PC " + Cut(Ascii(pc), 20) + "." : ""), MaxLength);

    /// <summary>"35s", "4min12s", "1h05min".</summary>
    public static string Duration(TimeSpan d)
    {
        // Negative durations count as 0s; fractions of a second are truncated.
        int s = Math.Max(0, (int)d.TotalSeconds);
        if (s < 60) return $"{s}s";
        // E.g. 3725 seconds gives "1h02min"; seconds are dropped once past an hour.
        return s < 3600 ? $"{s / 60}min{s % 60:00}s" : $"{s / 3600}h{s % 3600 / 60:00}min";
    }

    /// <summary>
    /// Só GSM-7: desacentua (NFD), tira o que não é ASCII imprimível e comprime espaços.
    /// Cedilha cai em "c".
    /// </summary>
    public static string Ascii(string text)
    {
        var sb = new StringBuilder();
        string d = text.Normalize(NormalizationForm.FormD);
        foreach (char c in d)
        {
            // After FD decomposition the accent is a separate mark, so skipping it leaves the base
            // letter ("ç" becomes "c").
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Anything outside printable ASCII turns into a space, and the runs of spaces are
            // collapsed below.
            sb.Append(c is >= ' ' and <= '~' ? c : ' ');
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Prefixo fixo + nome + sufixo, encurtando o nome até caber; o total nunca passa de
    /// <see cref="MaxLength"/>.
    /// </summary>
    private static string Fit(string input, string tail)
    {
        string name = Ascii(input);
        // E.g. a 60-character tail leaves 160 - 18 - 60 = 82 characters for the name.
        int room = MaxLength - Head.Length - tail.Length;
        // The name keeps at least 8 characters even when the tail is long; the outer Cut then
        // trims the tail to hold 160.
        return Cut(Head + Cut(name, Math.Max(8, room)) + tail, MaxLength);
    }

    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
