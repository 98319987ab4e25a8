using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using JaltaBex.Core;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Uma linha da lista de logs já pronta para a tela (tempo, nível legível, origem simplificada, mensagem).
/// </summary>
public sealed class LogRow
{
    public LogRow(LogEntry entry) => Entry = entry;

    public LogEntry Entry { get; }

    /// <summary>
    /// DateTime.MinValue marks an entry without a time and shows as an empty cell instead of
    /// 00:00:00.
    /// </summary>
    public string Time => Entry.Time == DateTime.MinValue ? "" : Entry.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any unrecognised level, including null, falls back to "Info".
    /// </summary>
    public string Level => Entry.Level switch
    {
        "ERROR" or "FATAL" => "Erro",
        "WARN" => "Aviso",
        "DEBUG" or "TRACE" => "Detalhe",
        _ => "Info"
    };

    /// <summary>Chave da cor da linha na lista ("error", "warn", "info" ou vazio).</summary>
    public string Kind => Entry.Level switch
    {
        "ERROR" or "FATAL" => "error",
        "WARN" => "warn",
        "INFO" => "info",
        _ => ""
    };

    /// <summary>Nome curto da origem, sem o namespace inteiro; o gravador de entrada aparece como "Gravador " + nome.</summary>
    public string Source
    {
        get
        {
            var source = Entry.Source;
            const string recorderPrefix = "JaltaBex.Audio.InputRecorder.";
            // Example: "JaltaBex.Audio.InputRecorder.Mic1" becomes "Gravador Mic1".
            if (source.StartsWith(recorderPrefix, StringComparison.Ordinal)) return $"Gravador {source[recorderPrefix.Length..]}";
            var dot = source.LastIndexOf('.');
            // A trailing dot or a name without dots returns the source unchanged; "A.B.Cls"
            // becomes "Cls".
            return dot >= 0 && dot < source.Length - 1 ? source[(dot + 1)..] : source;
        }
    }

    public string Message => Entry.Message;
}

/// <summary>Um item do combobox de nível mínimo exibido.</summary>
public sealed record LogLevelOption(string Text, int MinRank);
