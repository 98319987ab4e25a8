using System.Globalization;

namespace JaltaBex.Data;

/// <summary>Onde ficam os logs do programa: um arquivo por dia (auditor-aaaa-mm-dd.log).</summary>
public static class LogFiles
{
    public static string Folder => Path.Combine(DataPaths.AppDataFolder, "Logs");

    public static string FileName(DateOnly day) => $"auditor-{day:yyyy-MM-dd}.log";

    /// <summary>O dia de um arquivo de log pelo nome, ou nulo quando o nome não é de log.</summary>
    public static DateOnly? DayOf(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("auditor-", StringComparison.Ordinal) && name.EndsWith(".log", StringComparison.Ordinal)
            && DateOnly.TryParseExact(name["auditor-".Length..^".log".Length], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;
    }
}
