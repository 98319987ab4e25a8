using System.Security.Cryptography;

namespace JaltaBex.Core;

/// <summary>
/// The "type these 6 characters to delete" code, so a delete is not reachable by reflex. Two deliberate
/// choices:
/// <list type="bullet">
/// <item>cryptographically random — the value changes every time it is asked for, so it cannot be
/// typed from memory;</item>
/// <item>ambiguous glyphs (0/O, 1/I/l) are removed, so the user can always read it off the screen.</item>
/// </list>
/// </summary>
public static class ConfirmationCode
{
    // No 0/O/1/I/l. Uppercase only: the comparison is case-insensitive, so mixed case adds nothing but
    // makes the code harder to say aloud.
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>A fresh code, grouped as "AB3-9QF" so it can be read back over the phone.</summary>
    public static string New(int length = 6)
    {
        // Odd or tiny lengths are refused because the code is split into two equal halves around
        // the dash.
        if (length < 2 || length % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(length), "Use um tamanho par.");

        Span<char> raw = stackalloc char[length];
        for (var i = 0; i < raw.Length; i++)
            raw[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];

        var half = length / 2;
        return $"{raw[..half]}-{raw[half..]}";
    }

    /// <summary>
    /// True when <paramref name="typed"/> matches <paramref name="expected"/>, ignoring separators and
    /// letter case. So "AB3-9QF" matches whether the user typed the dash or not.
    /// </summary>
    public static bool Matches(string expected, string typed)
    {
        // A blank entry never matches, even if expected somehow normalised to empty.
        if (string.IsNullOrWhiteSpace(typed)) return false;
        return Normalize(expected) == Normalize(typed);
    }

    /// <summary>
    /// Everything but letters and digits is dropped, so spaces and dashes the user types are
    /// ignored.
    /// </summary>
    private static string Normalize(string s) =>
        new([.. s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
}
