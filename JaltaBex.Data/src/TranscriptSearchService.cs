/*
 * Runs text searches over transcript segments with the SQLite FTS5 table TranscriptSearch, and
 * lists or counts those segments by time window and audio input. BuildMatchQuery turns user text
 * into an FTS5 MATCH expression. SearchAsync and CountByInputAsync run raw SQL with it, and both
 * use AddParameters, FormatUtc and ParseUtc to move dates to and from the text form stored in
 * SQLite. ListAsync, CountAllByInputAsync and GetContextAsync skip full-text matching and query
 * through EF Core instead. Every method creates and disposes its own context from the factory, so
 * no connection or state lasts between calls.
 */
using System.Globalization;
using System.Text;
using JaltaBex.Core.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

public class TranscriptSearchService
{
    /// <summary>
    /// Each call gets a new context from this factory, so concurrent calls never share a DbContext.
    /// </summary>
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;

    /// <summary>Marcadores de destaque do snippet (caracteres de controle, compatíveis com XAML).</summary>
    public const char MarkStart = '\u0002';
    /// <summary>
    /// Both markers go to snippet() as its open and close text, so each matched term in
    /// SearchAsync's Snippet sits between MarkStart and MarkEnd.
    /// </summary>
    public const char MarkEnd = '\u0003';

    public TranscriptSearchService(IDbContextFactory<AuditorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Converte o texto do usuário numa consulta FTS5: termos separados por espaço viram prefixo (AND),
    /// aspas delimitam frases exatas. null se não houver termos válidos.
    /// </summary>
    public static string? BuildMatchQuery(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var terms = new List<string>();
        var inQuote = false;
        var current = new StringBuilder();

        // Turns the buffered text into terms and clears the buffer. It runs on each quote and once
        // at the end, so text after an unclosed quote is treated as a phrase.
        void Flush(bool phrase)
        {
            var raw = current.ToString().Trim();
            current.Clear();
            if (raw.Length == 0) return;

            if (phrase)
            {
                // Frase exata: apenas as palavras, sem operadores do FTS.
                var words = Words(raw);
                if (words.Count > 0) terms.Add("\"" + string.Join(" ", words) + "\"");
            }
            else
            {
                // Cada palavra vira prefixo: "quei" casa "queiram"; juntas por AND.
                foreach (var word in Words(raw)) terms.Add("\"" + word + "\"*");
            }
        }

        foreach (var c in text)
        {
            // Each quote ends the current run of text. The run is a phrase if it was inside
            // quotes. For example, quei "boa tarde" gives "quei"* AND "boa tarde".
            if (c == '"')
            {
                Flush(inQuote);
                inQuote = !inQuote;
            }
            else
            {
                current.Append(c);
            }
        }
        Flush(inQuote);

        // Joining with AND means a segment must match every term. Input made only of punctuation
        // or empty quotes yields no terms and returns null.
        return terms.Count == 0 ? null : string.Join(" AND ", terms);
    }

    /// <summary>
    /// Splits on any character that is not a letter or digit and drops those characters. FTS5
    /// syntax characters such as * ( ) : - never reach the query, and each word is then wrapped in
    /// double quotes. A quoted word like AND is a literal string in FTS5, not an operator.
    /// </summary>
    private static List<string> Words(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        foreach (var c in s)
        {
            if (char.IsLetterOrDigit(c)) cur.Append(c);
            else if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    public async Task<List<TranscriptHit>> SearchAsync(string? text, DateTime fromUtc, DateTime toUtc,
        int? inputId, int limit, int offset = 0, CancellationToken ct = default)
    {
        var match = BuildMatchQuery(text);
        // When no terms are left, the method returns an empty list without opening a database
        // connection.
        if (match is null) return [];

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        // The raw SqliteCommand needs the context's connection to be open. Disposing the context
        // at the end of the method releases it.
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // The join treats the FTS table's rowid as the segment Id. The window is half-open, from
        // inclusive and to exclusive. snippet() takes column 0, adds an ellipsis where text was
        // cut, and keeps at most 24 tokens.
        cmd.CommandText = """
            SELECT t.Id, t.AudioInputId, i.Name, t.StartUtc, t.EndUtc,
                   snippet(TranscriptSearch, 0, $ms, $me, '…', 24)
            FROM TranscriptSearch
            JOIN TranscriptSegments t ON t.Id = TranscriptSearch.rowid
            JOIN AudioInputs i ON i.Id = t.AudioInputId
            WHERE TranscriptSearch MATCH $match
              AND t.StartUtc >= $from AND t.StartUtc < $to
              AND ($input IS NULL OR t.AudioInputId = $input)
              AND i.IsActive = 1
            ORDER BY t.StartUtc DESC
            LIMIT $limit OFFSET $offset
            """;
        AddParameters(cmd, match, fromUtc, toUtc, inputId);
        cmd.Parameters.AddWithValue("$ms", MarkStart.ToString());
        cmd.Parameters.AddWithValue("$me", MarkEnd.ToString());
        cmd.Parameters.AddWithValue("$limit", limit);
        cmd.Parameters.AddWithValue("$offset", offset);

        var hits = new List<TranscriptHit>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Columns are read by position, so they must stay in the same order as the SELECT
            // list.
            hits.Add(new TranscriptHit(
                Id: reader.GetInt64(0),
                AudioInputId: reader.GetInt32(1),
                InputName: reader.GetString(2),
                StartUtc: ParseUtc(reader.GetString(3)),
                EndUtc: ParseUtc(reader.GetString(4)),
                Snippet: reader.GetString(5)));
        }

        return hits;
    }

    /// <summary>Total de trechos que casam com o texto, por entrada (para os filtros da tela de Busca).</summary>
    public async Task<List<TranscriptInputCount>> CountByInputAsync(string? text, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        var match = BuildMatchQuery(text);
        if (match is null) return [];

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT t.AudioInputId, i.Name, COUNT(*)
            FROM TranscriptSearch
            JOIN TranscriptSegments t ON t.Id = TranscriptSearch.rowid
            JOIN AudioInputs i ON i.Id = t.AudioInputId
            WHERE TranscriptSearch MATCH $match
              AND t.StartUtc >= $from AND t.StartUtc < $to
              AND ($input IS NULL OR t.AudioInputId = $input)
              AND i.IsActive = 1
            GROUP BY t.AudioInputId, i.Name
            ORDER BY COUNT(*) DESC, i.Name
            """;
        // Passing null for the input makes "$input IS NULL" true, so the counts cover every active
        // input whatever input the search itself is filtered to.
        AddParameters(cmd, match, fromUtc, toUtc, null);

        var counts = new List<TranscriptInputCount>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            counts.Add(new TranscriptInputCount(reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2)));

        return counts;
    }

    /// <summary>Modo navegar: trechos no período sem consulta de texto, mais recentes primeiro.</summary>
    public async Task<List<TranscriptHit>> ListAsync(DateTime fromUtc, DateTime toUtc,
        int? inputId, int limit, int offset = 0, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Same filters and order as SearchAsync but without a text match. Snippet holds the
        // segment's full Text, with no highlight markers.
        return await db.TranscriptSegments.AsNoTracking()
            .Where(t => t.StartUtc >= fromUtc && t.StartUtc < toUtc
                        && (inputId == null || t.AudioInputId == inputId)
                        && t.AudioInput.IsActive)
            .OrderByDescending(t => t.StartUtc)
            .Skip(offset)
            .Take(limit)
            .Select(t => new TranscriptHit(t.Id, t.AudioInputId, t.AudioInput.Name, t.StartUtc, t.EndUtc, t.Text))
            .ToListAsync(ct);
    }

    /// <summary>Contagem de todos os trechos no período, por entrada, sem filtro de texto (para a navegação).</summary>
    public async Task<List<TranscriptInputCount>> CountAllByInputAsync(DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var grouped = await db.TranscriptSegments.AsNoTracking()
            .Where(t => t.StartUtc >= fromUtc && t.StartUtc < toUtc && t.AudioInput.IsActive)
            .GroupBy(t => new { t.AudioInputId, t.AudioInput.Name })
            .Select(g => new TranscriptInputCount(g.Key.AudioInputId, g.Key.Name, g.Count()))
            .ToListAsync(ct);

        // Sorting runs in memory after the grouped query: highest count first, ties broken by
        // input name, as in the SQL of CountByInputAsync.
        return grouped.OrderByDescending(c => c.Count).ThenBy(c => c.InputName).ToList();
    }

    /// <summary>Trechos de uma entrada próximos de um instante, para navegar no transcript.</summary>
    public async Task<List<TranscriptSegment>> GetContextAsync(int inputId, DateTime aroundUtc,
        TimeSpan radius, CancellationToken ct = default)
    {
        // Builds a closed window on both sides of aroundUtc. A negative radius puts from after to
        // and returns an empty list. Unlike the other queries, this one does not check IsActive.
        var from = aroundUtc - radius;
        var to = aroundUtc + radius;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.TranscriptSegments.AsNoTracking()
            .Where(t => t.AudioInputId == inputId && t.StartUtc >= from && t.StartUtc <= to)
            .OrderBy(t => t.StartUtc)
            .ToListAsync(ct);
    }

    private static void AddParameters(SqliteCommand cmd, string match, DateTime fromUtc, DateTime toUtc, int? inputId)
    {
        cmd.Parameters.AddWithValue("$match", match);
        cmd.Parameters.AddWithValue("$from", FormatUtc(fromUtc));
        cmd.Parameters.AddWithValue("$to", FormatUtc(toUtc));
        // A null inputId is sent as DBNull, so the SQL check "$input IS NULL" becomes true and
        // disables the input filter.
        cmd.Parameters.AddWithValue("$input", (object?)inputId ?? DBNull.Value);
    }

    // Formatos usados pelo EF no SQLite (datas gravadas como texto, sempre UTC).
    private static string FormatUtc(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

    /// <summary>
    /// The stored text has no offset, so the parsed value is kept as written and only marked as
    /// Utc, not converted.
    /// </summary>
    private static DateTime ParseUtc(string text) =>
        DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None), DateTimeKind.Utc);
}
