/*
 * Checks how LiveReadMatcher finds script items (a name and its phrases) in timed transcript
 * phrases. It covers the scores and excerpt of a match, one match per separate read, and the
 * choice of the match nearest a target time.
 */
using JaltaBex.Core.LiveRead;
using Xunit;

namespace JaltaBex.Tests.Core;

public class LiveReadMatcherTests
{
    static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    static readonly TimeSpan Span = LiveReadMatcher.GroupSpan(30);

    /// <summary>
    /// Each phrase lasts 4 s, so phrases at 0 and 4 abut.
    /// </summary>
    static LiveReadPhrase Phrase(int second, string text) => new(T0.AddSeconds(second), T0.AddSeconds(second + 4), text);

    static readonly LiveReadItem Brand = new("Marca", ["pizzaria bella napoli"]);
    static readonly LiveReadItem Phone = new("Telefone", ["3333 4444"]);

    [Fact]
    public void Read_items_are_found_marked_and_the_unread_one_is_missing()
    {
        LiveReadPhrase[] phrases = [Phrase(0, "Hoje tem a Pizzaria Bella Nápoli aberta."), Phrase(4, "Ligue 3333-4444 e peça já.")];
        var match = LiveReadMatcher.FindBest([Brand, Phone, new("Oferta", ["rodizio gratis"])], phrases, Span, T0,
            "Pizzaria Bella Napoli: ligue 3333 4444 e ganhe rodízio grátis")!;

        // Found and Missing hold indices into the item list. Accents and punctuation ("Nápoli",
        // "3333-4444") do not prevent a match.
        Assert.Equal(new[] { 0, 1 }, match.Found);
        Assert.Equal(new[] { 2 }, match.Missing);
        Assert.Equal(2 / 3.0, match.Coverage);
        Assert.Equal(1, match.Confidence);
        Assert.Equal(5 / 8.0, match.ScriptAdherence);
        Assert.Equal("Hoje tem a \u0002Pizzaria Bella Nápoli\u0003 aberta. Ligue \u00023333-4444\u0003 e peça já.", match.Excerpt);
    }

    [Fact]
    public void Words_tolerate_a_misspelling_but_numbers_must_be_exact()
    {
        LiveReadPhrase[] phrases = [Phrase(0, "Pizaria Bella Napoli, ligue 3333-4445"), Phrase(4, "por apenas 19,99")];
        var match = LiveReadMatcher.FindBest([Brand, Phone, new("Preço", ["99"])], phrases, Span, T0)!;

        // "Pizaria" still counts as the brand, "3333-4445" does not count as the phone, and "99"
        // is found inside "19,99".
        Assert.Equal(new[] { 0, 2 }, match.Found);
        Assert.Equal(new[] { 1 }, match.Missing);
        // "pizaria" vale 7/8 de "pizzaria"; um número sozinho pode estar dentro de outro ("99" em "1999").
        Assert.Equal(Math.Round(((7 / 8.0 + 2) / 3 + 1) / 2, 3), match.Confidence);
    }

    [Fact]
    public void Each_read_is_one_match_and_the_best_is_nearest_the_target()
    {
        LiveReadPhrase[] phrases = [Phrase(0, "Pizzaria Bella Napoli"), Phrase(600, "Pizzaria Bella Napoli")];
        // With minItems 1 a single item makes a match, and two reads 600 s apart give two matches.
        var all = LiveReadMatcher.FindAll([Brand], phrases, Span, minItems: 1);
        Assert.Equal(new[] { T0, T0.AddSeconds(600) }, all.Select(m => m.StartUtc));
        // For a 9-minute target, the read at 600 s (60 s away) beats the read at 0 (540 s away).
        Assert.Equal(T0.AddSeconds(600), LiveReadMatcher.FindBest([Brand], phrases, Span, T0.AddMinutes(9))!.StartUtc);
        // No item found gives null.
        Assert.Null(LiveReadMatcher.FindBest([Brand], [Phrase(0, "Outra pizzaria")], Span, T0));
    }
}
