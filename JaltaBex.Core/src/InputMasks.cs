using System.Globalization;
using System.Text;

namespace JaltaBex.Core;

/// <summary>
/// Pure formatting/validation behind the date and time boxes: operators type "24072026" and the box must
/// show "24/07/2026". Kept free of any UI framework so the editing rules are unit-testable.
///
/// Two deliberate behaviours:
/// <list type="bullet">
/// <item>Digits drive everything; the user never positions a caret over a slash.</item>
/// <item>Impossible components (month 20, hour 99) stop being typable.</item>
/// </list>
/// </summary>
public static class InputMasks
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Upper bound on digits for a full valid value, so typing stops at the natural end.</summary>
    public static int? MaxDigits(MaskKind kind) => kind switch
    {
        MaskKind.Date => 8,          // dd MM yyyy
        MaskKind.Time => 4,          // HH mm
        MaskKind.TimeSeconds => 6,   // HH mm ss
        _ => null,                   // lists are open-ended
    };

    /// <summary>Keep only the digits; masking works on what the user typed, not on slash positions.</summary>
    public static string Digits(string text) => new([.. (text ?? "").Where(char.IsAsciiDigit)]);

    /// <summary>
    /// Format a digit string for display. Incomplete groups stay bare ("2404" → "24/04", "240" → "24/0"),
    /// so the slash appears exactly as fast as the user is typing.
    /// </summary>
    public static string Format(MaskKind kind, string digits)
    {
        digits = Digits(digits);
        // Extra digits beyond a full value are cut off rather than rejected; lists have no limit.
        if (MaxDigits(kind) is { } max && digits.Length > max) digits = digits[..max];

        return kind switch
        {
            MaskKind.Date => Group(digits, [2, 2, 4], "/"),
            MaskKind.Time => Group(digits, [2, 2], ":"),
            MaskKind.TimeSeconds => Group(digits, [2, 2, 2], ":"),
            MaskKind.TimeList => string.Join(", ", Chunk(digits, 4).Select(c => Group(c, [2, 2], ":"))),
            _ => digits,
        };
    }

    private static string Group(string digits, int[] sizes, string separator)
    {
        var sb = new StringBuilder();
        var i = 0;
        foreach (var size in sizes)
        {
            // Stops at the first missing group so no trailing separator is shown for a group not
            // yet typed.
            if (i >= digits.Length) break;
            if (i > 0) sb.Append(separator);
            // The last group may be partial: "240" with sizes 2,2,4 gives "24/0".
            sb.Append(digits.AsSpan(i, Math.Min(size, digits.Length - i)));
            i += size;
        }
        return sb.ToString();
    }

    /// <summary>Groups of four for time lists: "09011430" → "0901", "1430".</summary>
    private static IEnumerable<string> Chunk(string digits, int size)
    {
        for (var i = 0; i < digits.Length; i += size)
            yield return digits.Substring(i, Math.Min(size, digits.Length - i));
    }

    /// <summary>
    /// True while the digits could still grow into a valid value; a keypress that makes this false is
    /// refused. A "3" as the first day digit is fine (30, 31), as the first month digit it is not.
    /// </summary>
    public static bool IsPlausible(MaskKind kind, string digits)
    {
        // Unlike Format, too many digits here is a refusal, which is what halts typing at the end.
        if (MaxDigits(kind) is { } max && digits.Length > max) return false;

        return kind switch
        {
            MaskKind.Date => PrefixInRange(digits, 0, 1, 31) && PrefixInRange(digits, 2, 1, 12),
            MaskKind.Time => PrefixInRange(digits, 0, 0, 23) && PrefixInRange(digits, 2, 0, 59),
            MaskKind.TimeSeconds => PrefixInRange(digits, 0, 0, 23) && PrefixInRange(digits, 2, 0, 59) && PrefixInRange(digits, 4, 0, 59),
            MaskKind.TimeList => Chunk(digits, 4).All(c => PrefixInRange(c, 0, 0, 23) && PrefixInRange(c, 2, 0, 59)),
            _ => true,
        };
    }

    /// True while the leading component could still grow to a value in [min, max].
    private static bool PrefixInRange(string digits, int start, int min, int max)
    {
        if (digits.Length <= start) return true;                       // nothing there yet
        var first = digits[start] - '0';
        if (digits.Length == start + 1)
            return first * 10 <= max && first * 10 + 9 >= min;         // one digit: could grow either way still
        var two = first * 10 + (digits[start + 1] - '0');
        return two >= min && two <= max;
    }

    /// <summary>
    /// Validate a completed value. Returns a message for the operator, or null when fine / empty.
    /// </summary>
    public static string? Validate(MaskKind kind, string text)
    {
        var digits = Digits(text);
        // An empty box is not an error; callers decide whether the field is required.
        if (digits.Length == 0) return null;

        switch (kind)
        {
            case MaskKind.Date:
                if (digits.Length < 8) return "Data incompleta. Use dd/mm/aaaa.";
                // Parsing the formatted text catches impossible days such as 31/04 or 29/02 in a
                // non-leap year.
                if (!DateOnly.TryParseExact(Format(kind, digits), "dd/MM/yyyy", Invariant, DateTimeStyles.None, out _))
                    return $"A data {Format(kind, digits)} não existe.";
                break;

            case MaskKind.Time:
                if (digits.Length < 4) return "Hora incompleta. Use hh:mm.";
                if (!TimeOnly.TryParseExact(Format(kind, digits), "HH:mm", Invariant, DateTimeStyles.None, out _))
                    return $"A hora {Format(kind, digits)} não existe.";
                break;

            case MaskKind.TimeSeconds:
                if (digits.Length < 6) return "Hora incompleta. Use hh:mm:ss.";
                if (!TimeOnly.TryParseExact(Format(kind, digits), "HH:mm:ss", Invariant, DateTimeStyles.None, out _))
                    return $"A hora {Format(kind, digits)} não existe.";
                break;

            case MaskKind.TimeList:
                foreach (var chunk in Chunk(digits, 4))
                {
                    var formatted = Group(chunk, [2, 2], ":");
                    // Only the final chunk can be short, since Chunk fills every earlier one to
                    // four digits.
                    if (chunk.Length < 4) return $"Hora incompleta: {formatted}. Use hh:mm.";
                    if (!TimeOnly.TryParseExact(formatted, "HH:mm", Invariant, DateTimeStyles.None, out _))
                        return $"A hora {formatted} não existe.";
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Where the caret should sit after inserting, given how many digits it has so far. Keeps the caret
    /// just past the last digit instead of drifting over a separator.
    /// </summary>
    public static int CaretAfterDigits(string formatted, int digitCount)
    {
        // Zero digits puts the caret at the start; more digits than present puts it at the end.
        if (digitCount <= 0) return 0;
        var seen = 0;
        for (var i = 0; i < formatted.Length; i++)
        {
            if (!char.IsAsciiDigit(formatted[i])) continue;
            seen++;
            // Returns the position just after the n-th digit, so for "24/0" and 3 digits the caret
            // lands at 4, after the 0.
            if (seen == digitCount) return i + 1;
        }
        return formatted.Length;
    }
}
