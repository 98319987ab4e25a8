using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JaltaBex.Data;

/// <summary>
/// Uma linha de log do JaltaBex, dos arquivos diários <c>auditor-*.log</c>
/// (<c>yyyy-MM-dd HH:mm:ss.fff LEVEL [thread] logger - mensagem</c>). É o que a aba Logs exibe
/// quando o usuário abre um dia; o arquivo do dia atual é lido enquanto ainda é gravado.
/// Continuações (a segunda linha de uma exceção, em qualquer nível) ficam na mesma entrada.
/// </summary>
public sealed record LogEntry(DateTime Time, string Level, string Thread,
    string Source, string Message);

public static partial class LogReader
{
    /// <summary>
    /// Header lines only: date and time with milliseconds, a level word, the thread in brackets, a
    /// logger name without spaces, then " - " and the message; any other line is a continuation.
    /// </summary>
    [GeneratedRegex(
        @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (\w+)\s+\[([^\]]*)\] (\S+) - (.*)$")]
    private static partial Regex Header();

    /// <summary>Lê o dia inteiro, do mais antigo para o mais novo.</summary>
    public static IReadOnlyList<LogEntry> ReadDay(DateOnly day, string? folder = null)
    {
        var path = Path.Combine(folder ?? LogFiles.Folder, LogFiles.FileName(day));
        if (!File.Exists(path))
            return Array.Empty<LogEntry>();
        // Compartilha com a escrita do dia atual.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, new UTF8Encoding(false));
        return Parse(reader);
    }

    public static IReadOnlyList<LogEntry> Parse(TextReader reader)
    {
        var entries = new List<LogEntry>();
        LogEntry? current = null;
        StringBuilder? extra = null;

        void flush()
        {
            if (current == null)
                return;
            // Continuations are joined with '\n' after the header message and only trailing
            // whitespace is cut, so a stack trace keeps its indentation.
            entries.Add(extra is { Length: > 0 }
                ? current with { Message = current.Message + extra.ToString().TrimEnd() }
                : current);
            current = null;
            extra = null;
        }

        // Lines that come before the first header (a file that starts mid-entry) each become their
        // own INFO entry at DateTime.MinValue, and blank ones are dropped.
        while (reader.ReadLine() is { } line)
        {
            var match = Header().Match(line);
            // A line that fits the pattern but has an impossible date, such as month 13, counts as
            // a continuation and not as a new entry.
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value,
                    "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var time))
            {
                flush();
                // The level is upper-cased so "info" and "INFO" filter alike; the other fields are
                // kept as written.
                current = new LogEntry(time, match.Groups[2].Value.ToUpperInvariant(),
                    match.Groups[3].Value, match.Groups[4].Value, match.Groups[5].Value);
                continue;
            }
            if (current == null)
            {
                if (line.Length > 0)
                    entries.Add(new LogEntry(DateTime.MinValue, "INFO", "", "", line));
                continue;
            }
            (extra ??= new StringBuilder()).Append('\n').Append(line);
        }
        // The last entry is still pending when the reader ends, so it has to be flushed here too.
        flush();
        return entries;
    }

    /// <summary>Dias que têm arquivo de log, do mais novo para o mais antigo.</summary>
    public static IReadOnlyList<DateOnly> Days(string? folder = null)
    {
        folder ??= LogFiles.Folder;
        if (!Directory.Exists(folder))
            return Array.Empty<DateOnly>();

        // Files whose day can't be read from the name are dropped by OfType, so stray files that
        // match the pattern don't break the list.
        return Directory.EnumerateFiles(folder, "auditor-*.log")
            .Select(LogFiles.DayOf)
            .OfType<DateOnly>()
            .OrderDescending()
            .ToList();
    }
}
