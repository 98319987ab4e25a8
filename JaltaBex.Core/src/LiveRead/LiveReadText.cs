using System.Globalization;
using System.Text;

namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Normaliza o português falado e o roteiro para compará-los palavra a palavra: sem caixa, sem
/// acento e sem pontuação. Cada token guarda de onde saiu no texto original, para a marcação do trecho.
/// </summary>
public static class LiveReadText
{
    /// <summary>Semelhança mínima entre duas palavras diferentes: uma edição a cada quatro letras.</summary>
    private const int LettersPerEdit = 4;

    /// <summary>Palavras mais curtas que isto só valem iguais ("de" não é "da").</summary>
    private const int MinFuzzyLength = 4;

    /// <summary>
    /// Quebra o texto em palavras e números. Letras e dígitos ASCII formam tokens separados
    /// ("R$ 19,90" → "r", "19", "90"; "3x" → "3", "x"); todo o resto separa.
    /// </summary>
    public static IReadOnlyList<LiveReadToken> Tokenize(string? text)
    {
        var tokens = new List<LiveReadToken>();
        if (string.IsNullOrEmpty(text)) return tokens;

        var value = new StringBuilder();
        var kind = CharKind.None;
        int start = 0, end = 0;

        void Flush()
        {
            if (value.Length > 0) tokens.Add(new LiveReadToken(value.ToString(), start, end - start));
            value.Clear();
            kind = CharKind.None;
        }

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c < 0x80) Add(char.ToLowerInvariant(c), i);
            // A combining accent typed apart ("a" + U+0301) belongs to the token it follows.
            else if (IsMark(c)) { if (kind != CharKind.None) end = i + 1; }
            // A lone surrogate half cannot be normalised; characters outside the BMP separate.
            else if (char.IsSurrogate(c)) Add(' ', i);
            else foreach (var f in Fold(c)) if (!IsMark(f)) Add(f, i);
        }
        Flush();
        return tokens;

        void Add(char f, int i)
        {
            var k = char.IsAsciiDigit(f) ? CharKind.Digit : char.IsLetter(f) ? CharKind.Letter : CharKind.None;
            if (k != kind)
            {
                Flush();
                kind = k;
                start = i;
            }
            if (k == CharKind.None) return;
            value.Append(f);
            end = i + 1;
        }
    }

    /// <summary>
    /// Semelhança entre uma palavra procurada e uma ouvida, já normalizadas: 1 quando iguais, 0 quando
    /// não valem como a mesma palavra, e entre 0,75 e 1 para uma grafia próxima (1 − edições ÷ tamanho).
    /// Números e palavras curtas só valem iguais.
    /// </summary>
    public static double Similarity(string wanted, string heard)
    {
        if (string.Equals(wanted, heard, StringComparison.Ordinal)) return wanted.Length > 0 ? 1 : 0;
        if (wanted.Length == 0 || heard.Length == 0) return 0;
        // Numbers carry prices, phones and dates: one wrong digit is another number.
        if (char.IsAsciiDigit(wanted[0]) || char.IsAsciiDigit(heard[0])) return 0;
        if (Math.Min(wanted.Length, heard.Length) < MinFuzzyLength) return 0;

        var longest = Math.Max(wanted.Length, heard.Length);
        // One edit per four letters: "bahia"/"baia" (1 of 5) passes, "loja"/"lojista" does not.
        var allowed = longest / LettersPerEdit;
        if (Math.Abs(wanted.Length - heard.Length) > allowed) return 0;
        var distance = Distance(wanted, heard, allowed);
        return distance > allowed ? 0 : 1 - (double)distance / longest;
    }

    /// <summary>
    /// Distância de edição (inserção, remoção, troca e inversão de duas letras vizinhas). Para assim
    /// que passa de <paramref name="limit"/>, devolvendo limit + 1.
    /// </summary>
    private static int Distance(string a, string b, int limit)
    {
        var width = b.Length + 1;
        Span<int> rows = width * 3 <= 256 ? stackalloc int[width * 3] : new int[width * 3];
        var before = rows[..width];
        var previous = rows.Slice(width, width);
        var current = rows.Slice(width * 2, width);
        for (var j = 0; j < width; j++) previous[j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            var rowMin = i;
            for (var j = 1; j < width; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var d = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d = Math.Min(d, before[j - 2] + 1);
                current[j] = d;
                rowMin = Math.Min(rowMin, d);
            }
            // No later row can come back under the limit once a whole row is over it.
            if (rowMin > limit) return limit + 1;
            var recycled = before;
            before = previous;
            previous = current;
            current = recycled;
        }
        return Math.Min(previous[width - 1], limit + 1);
    }

    /// <summary>
    /// Minúscula e sem acento: a decomposição de compatibilidade separa "á" em "a" + acento (que o
    /// chamador pula) e troca ligaduras e dígitos largos ("ﬁ", "３") pelos comuns.
    /// </summary>
    private static string Fold(char c) => c.ToString().Normalize(NormalizationForm.FormKD).ToLowerInvariant();

    private static bool IsMark(char c) => CharUnicodeInfo.GetUnicodeCategory(c)
        is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    private enum CharKind { None, Letter, Digit }
}
