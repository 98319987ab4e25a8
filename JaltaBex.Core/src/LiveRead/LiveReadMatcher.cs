/*
 * Finds where the items of a script were spoken inside a timed transcript. Prepare flattens the
 * phrases into one token stream with interpolated times and scores each item variant at every
 * stream position, giving hits. Candidates then groups the hits that fall within a time span of
 * each hit. FindBest picks one group, and FindAll walks the groups in time order and picks groups
 * that do not share hits. Build turns the chosen hits into a LiveReadMatch with bounds, item
 * counts, score, a marked excerpt and script adherence.
 */
using System.Text;

namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Localiza a janela do roteiro em que o que foi ouvido se assemelha ao que foi lido.
/// </summary>
public static class LiveReadMatcher
{
    /// <summary>
    /// Phrases whose time range comes within 3 seconds of the match are added to the excerpt as
    /// context, even outside the matched phrases.
    /// </summary>
    private static readonly TimeSpan ExcerptMargin = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Control characters that wrap each marked run in the excerpt text; Plain strips them again.
    /// </summary>
    public const char MarkStart = '\u0002', MarkEnd = '\u0003';

    /// <summary>O tempo máximo de uma janela é o dobro da duração do trecho, com mínimo de um minuto.</summary>
    public static TimeSpan GroupSpan(double durationSeconds) => TimeSpan.FromSeconds(Math.Max(60, durationSeconds * 2));

    /// <summary>Escolhe a melhor janela: a que contém todos os trechos, depois a de maior cobertura e, entre elas, a mais próxima do tempo pedido.</summary>
    public static LiveReadMatch? FindBest(IReadOnlyList<LiveReadItem> items, IReadOnlyList<LiveReadPhrase> phrases,
        TimeSpan span, DateTime targetUtc, string? script = null)
    {
        var (stream, hits) = Prepare(items, phrases);
        // No item matched anywhere in the transcript, so there is no window to choose.
        if (hits.Count == 0) return null;
        // Sorting by the boolean descending puts complete candidates first, then those with more
        // items, then the start nearest the target. Example: two complete candidates starting 10 s
        // and 40 s from the target pick the 10 s one.
        var best = Candidates(items.Count, hits, span).OrderByDescending(c => c.Found.Count == items.Count)
            .ThenByDescending(c => c.Found.Count).ThenBy(c => Math.Abs((c.Start - targetUtc).TotalSeconds)).First();
        return Build(items, phrases, stream, best.Hits, script);
    }

    /// <summary>Encontra todos os trechos possíveis, sem repetir fala do roteiro: uma janela por encontro.</summary>
    public static List<LiveReadMatch> FindAll(IReadOnlyList<LiveReadItem> items, IReadOnlyList<LiveReadPhrase> phrases,
        TimeSpan span, int minItems, string? script = null)
    {
        var (stream, hits) = Prepare(items, phrases);
        var result = new List<LiveReadMatch>();
        // Candidates below minItems are dropped before the walk, so a window can never be reported
        // with fewer items.
        var candidates = Candidates(items.Count, hits, span).Where(c => c.Found.Count >= minItems).OrderBy(c => c.Start).ToList();
        var after = DateTime.MinValue;
        while (candidates.FirstOrDefault(c => c.Start > after) is { } first)
        {
            // Among candidates starting within one span of the earliest remaining one, the one
            // with most items wins, and the earlier start breaks ties.
            var best = candidates.Where(c => c.Start > after && c.Start <= first.Start + span)
                .OrderByDescending(c => c.Found.Count).ThenBy(c => c.Start).First();
            result.Add(Build(items, phrases, stream, best.Hits, script));
            // The next window must start after the last hit of this one, so windows never reuse a
            // hit. Since this value only grows, the loop ends.
            after = best.Hits.Max(h => h.Utc);
        }
        return result;
    }

    private static IEnumerable<Candidate> Candidates(int itemCount, List<Hit> hits, TimeSpan span)
    {
        foreach (var anchor in hits)
        {
            // Each item keeps only its earliest hit in the window, with the higher score breaking
            // ties. The anchor itself is inside the window, so the group is never empty and starts
            // at the anchor's time.
            var group = hits.Where(h => h.Utc >= anchor.Utc && h.Utc <= anchor.Utc + span)
                .GroupBy(h => h.Item).Select(g => g.OrderBy(h => h.Utc).ThenByDescending(h => h.Score).First())
                .OrderBy(h => h.Utc).ToList();
            if (group.Count > 0 && group.Count <= itemCount) yield return new Candidate(group[0].Utc, group);
        }
    }

    private static (List<StreamToken> stream, List<Hit> hits) Prepare(IReadOnlyList<LiveReadItem> items, IReadOnlyList<LiveReadPhrase> phrases)
    {
        var stream = BuildStream(phrases);
        var hits = new List<Hit>();
        for (var itemIndex = 0; itemIndex < items.Count; itemIndex++)
        foreach (var variant in items[itemIndex].Variants)
        {
            // Variants go through the same digit merging as the stream, so "1 2 3" in a variant
            // compares against "123".
            var wanted = MergeNumbers(LiveReadText.Tokenize(variant).Select(t => t.Value).ToList());
            if (wanted.Count == 0) continue;
            for (var start = 0; start + wanted.Count <= stream.Count; start++)
            {
                var score = MatchAt(wanted, stream, start);
                // From and To are inclusive stream indexes, and the hit takes the time of its
                // first token.
                if (score > 0) hits.Add(new Hit(itemIndex, start, start + wanted.Count - 1, score) { Utc = stream[start].Utc });
            }
        }
        // Uma ocorrência por ponto de partida: a variante de maior pontuação.
        hits = hits.GroupBy(h => (h.Item, h.From)).Select(g => g.OrderByDescending(h => h.Score).First()).ToList();
        return (stream, hits);
    }

    private static List<StreamToken> BuildStream(IReadOnlyList<LiveReadPhrase> phrases)
    {
        var stream = new List<StreamToken>();
        for (var phraseIndex = 0; phraseIndex < phrases.Count; phraseIndex++)
        {
            var phrase = phrases[phraseIndex];
            var tokens = new List<LiveReadToken>();
            foreach (var token in LiveReadText.Tokenize(phrase.Text))
                if (token.IsNumber && tokens.Count > 0 && tokens[^1].IsNumber)
                    tokens[^1] = new LiveReadToken(tokens[^1].Value + token.Value, tokens[^1].Start, token.Start + token.Length - tokens[^1].Start);
                else tokens.Add(token);
            // Token times are spread evenly over the phrase. Example: a 4 s phrase with 4 tokens
            // gives offsets 0, 1, 2 and 3 s.
            var span = (phrase.EndUtc - phrase.StartUtc).Ticks;
            for (var index = 0; index < tokens.Count; index++)
                stream.Add(new StreamToken(tokens[index].Value, phraseIndex, tokens[index].Start, tokens[index].Length,
                    phrase.StartUtc + TimeSpan.FromTicks(tokens.Count == 0 ? 0 : span * index / tokens.Count)));
        }
        return stream;
    }

    private static List<string> MergeNumbers(List<string> tokens)
    {
        var result = new List<string>();
        foreach (var token in tokens)
            if (char.IsAsciiDigit(token[0]) && result.Count > 0 && char.IsAsciiDigit(result[^1][0])) result[^1] += token;
            else result.Add(token);
        return result;
    }

    /// <summary>Pontua a sequência procurada a partir da posição p: números exigem igualdade, palavras usam a similaridade.</summary>
    private static double MatchAt(List<string> wanted, List<StreamToken> stream, int p)
    {
        double total = 0;
        for (var index = 0; index < wanted.Count; index++)
        {
            var a = stream[p + index].Value; var b = wanted[index];
            double score;
            // A lone numeric token may match a longer stream number that contains it, so "45"
            // matches "1450". Inside longer sequences, numbers must be equal.
            if (char.IsAsciiDigit(b[0])) score = a == b || wanted.Count == 1 && char.IsAsciiDigit(a[0]) && a.Contains(b, StringComparison.Ordinal) ? 1 : 0;
            else score = LiveReadText.Similarity(b, a);
            // A single failed token rejects the whole position; otherwise the result is the mean
            // token score.
            if (score == 0) return 0;
            total += score;
        }
        return total / wanted.Count;
    }

    /// <summary>Monta um encontro: marca o texto, conta os itens e mede a aderência ao roteiro.</summary>
    private static LiveReadMatch Build(IReadOnlyList<LiveReadItem> items, IReadOnlyList<LiveReadPhrase> phrases,
        List<StreamToken> stream, IReadOnlyList<Hit> hits, string? script)
    {
        var found = hits.Select(h => h.Item).Distinct().Order().ToList();
        var missed = Enumerable.Range(0, items.Count).Except(found).ToList();
        // Match bounds are whole-phrase bounds, from the first phrase touched to the last.
        var firstPhrase = hits.Min(h => stream[h.From].Phrase); var start = phrases[firstPhrase].StartUtc;
        var lastPhrase = hits.Max(h => stream[h.To].Phrase); var end = phrases[lastPhrase].EndUtc;
        // Every stream token covered by any hit becomes a mark, including overlapping ones from
        // different items.
        var marks = hits.SelectMany(h => Enumerable.Range(h.From, h.To - h.From + 1)).Select(i => stream[i]).ToList();
        var excerpt = new StringBuilder();
        for (var p = 0; p < phrases.Count; p++)
        {
            var within = p >= firstPhrase && p <= lastPhrase;
            var near = phrases[p].EndUtc >= start - ExcerptMargin && phrases[p].StartUtc <= end + ExcerptMargin;
            if (!within && !near) continue;
            if (excerpt.Length > 0) excerpt.Append(' ');
            excerpt.Append(Mark(phrases[p].Text, marks.Where(m => m.Phrase == p).ToList()));
        }
        // Coverage is found/items. The score is the mean of each item's best hit score, and
        // adherence uses the tokens of the matched phrases only.
        return new LiveReadMatch(start, end, found, missed,
            items.Count == 0 ? 0 : (double)found.Count / items.Count,
            Math.Round(hits.GroupBy(h => h.Item).Average(g => g.Max(h => h.Score)), 3), excerpt.ToString(),
            Adherence(script, stream.Where(t => t.Phrase >= firstPhrase && t.Phrase <= lastPhrase).Select(t => t.Value).ToList()));
    }

    private static string Mark(string text, List<StreamToken> marks)
    {
        if (marks.Count == 0) return text;
        var spans = new List<(int Start, int End)>();
        // A mark that follows the previous span with only whitespace between them extends that
        // span. A mark starting inside an earlier span is skipped. Example: marks "bom" at 0 and
        // "dia" at 4 give one span from 0 to 7.
        foreach (var mark in marks.DistinctBy(m => m.Start).OrderBy(m => m.Start))
        {
            if (spans.Count > 0 && mark.Start >= spans[^1].End && string.IsNullOrWhiteSpace(text[spans[^1].End..mark.Start]))
                spans[^1] = (spans[^1].Start, Math.Max(spans[^1].End, mark.Start + mark.Length));
            else if (spans.Count == 0 || mark.Start >= spans[^1].End) spans.Add((mark.Start, mark.Start + mark.Length));
        }
        var marked = new StringBuilder();
        var cursor = 0;
        // Text between spans is copied unchanged, and each span is wrapped in MarkStart and
        // MarkEnd.
        foreach (var (start, end) in spans)
        {
            marked.Append(text, cursor, start - cursor).Append(MarkStart).Append(text, start, end - start).Append(MarkEnd);
            cursor = end;
        }
        return marked.Append(text, cursor, text.Length - cursor).ToString();
    }

    /// <summary>Fração do roteiro pronunciada que o que foi ouvido corrobora, pelo mesmo critério de <see cref="LiveReadText.Similarity"/>.</summary>
    public static double? Adherence(string? script, IReadOnlyList<string> heard)
    {
        if (string.IsNullOrWhiteSpace(script)) return null;
        // Words shorter than 4 letters are ignored unless numeric, and repeats count once.
        var words = MergeNumbers(LiveReadText.Tokenize(script).Select(t => t.Value).ToList()).Where(w => w.Length >= 4 || char.IsAsciiDigit(w[0])).Distinct().ToList();
        // Rounded to 3 places. Example: 6 of 8 script words heard gives 0.75.
        return words.Count == 0 ? null
            : Math.Round((double)words.Count(w => heard.Any(h => LiveReadText.Similarity(w, h) > 0)) / words.Count, 3);
    }

    /// <summary>
    /// A null input gives an empty string instead of throwing.
    /// </summary>
    public static string Plain(string marked) => marked == null ? "" : marked.Replace(MarkStart.ToString(), "").Replace(MarkEnd.ToString(), "");

    /// <summary>
    /// Start and Length are character offsets in the phrase text at index Phrase.
    /// </summary>
    private sealed record StreamToken(string Value, int Phrase, int Start, int Length, DateTime Utc);
    private sealed record Hit(int Item, int From, int To, double Score) { public DateTime Utc { get; init; } }
    /// <summary>
    /// Lists one item index per hit; these stay distinct because Candidates keeps one hit per item.
    /// </summary>
    private sealed record Candidate(DateTime Start, IReadOnlyList<Hit> Hits) { public IReadOnlyList<int> Found => Hits.Select(h => h.Item).ToList(); }
}
