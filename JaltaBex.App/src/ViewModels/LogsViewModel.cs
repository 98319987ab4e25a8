using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using JaltaBex.Core;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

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

/// <summary>
/// A tela Logs: os dias que têm arquivo de log, as linhas do dia escolhido filtradas por nível e texto. O dia de
/// hoje é relido a cada poucos segundos enquanto a tela está à vista.
/// </summary>
public partial class LogsViewModel : ObservableObject, IPageLoad
{
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(5) };
    private IReadOnlyList<LogEntry> _entries = [];

    public LogsViewModel()
    {
        _poll.Tick += async (_, _) =>
        {
            // Só o dia de hoje ainda cresce.
            if (SelectedDay == DateOnly.FromDateTime(DateTime.Now)) await ReadAsync();
        };
        _selectedLevel = Levels[1];
    }

    public ObservableCollection<DateOnly> Days { get; } = [];

    public ObservableCollection<LogRow> Rows { get; } = [];

    public IReadOnlyList<LogLevelOption> Levels { get; } =
    [
        new("Tudo (com detalhes)", 0),
        new("Informações, avisos e erros", 1),
        new("Avisos e erros", 2),
        new("Só erros", 3),
    ];

    [ObservableProperty] private DateOnly? _selectedDay;
    [ObservableProperty] private LogLevelOption _selectedLevel;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _isEmpty;

    public string Folder => LogFiles.Folder;

    public async Task LoadAsync()
    {
        var days = await Task.Run(() => LogReader.Days());
        var keep = SelectedDay;
        Days.Clear();
        foreach (var day in days) Days.Add(day);
        SelectedDay = keep is { } k && Days.Contains(k) ? k : Days.Count > 0 ? Days[0] : null;
        await ReadAsync();
    }

    /// <summary>A tela apareceu ou saiu: relê ao aparecer e só acompanha o dia de hoje enquanto está à vista.</summary>
    public void SetVisible(bool visible)
    {
        if (visible)
        {
            _ = LoadAsync();
            _poll.Start();
        }
        else
        {
            _poll.Stop();
        }
    }

    partial void OnSelectedDayChanged(DateOnly? value) => _ = ReadAsync();
    partial void OnSelectedLevelChanged(LogLevelOption value) => Apply();
    partial void OnSearchTextChanged(string value) => Apply();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private void OpenFolder()
    {
        System.IO.Directory.CreateDirectory(LogFiles.Folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LogFiles.Folder) { UseShellExecute = true });
    }

    private async Task ReadAsync()
    {
        if (SelectedDay is not { } day)
        {
            _entries = [];
            Apply();
            return;
        }
        try
        {
            _entries = await Task.Run(() => LogReader.ReadDay(day));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _entries = [];
            Summary = "Não foi possível ler o log: " + ex.Message;
            Rows.Clear();
            IsEmpty = true;
            return;
        }
        Apply();
    }

    private static int Rank(string level) => level switch
    {
        "ERROR" or "FATAL" => 3,
        "WARN" => 2,
        "INFO" => 1,
        _ => 0,
    };

    /// <summary>Mostra do mais novo para o mais antigo o que passa no nível e no texto procurado.</summary>
    private void Apply()
    {
        var min = SelectedLevel?.MinRank ?? 0;
        var text = SearchText.Trim();
        var shown = _entries
            .Where(e => Rank(e.Level) >= min)
            .Where(e => text.Length == 0
                        || e.Message.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                        || e.Source.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .Reverse()
            .ToList();
        Rows.Clear();
        foreach (var entry in shown) Rows.Add(new LogRow(entry));
        IsEmpty = Rows.Count == 0;
        var errors = _entries.Count(e => Rank(e.Level) == 3);
        var warnings = _entries.Count(e => Rank(e.Level) == 2);
        Summary = $"{shown.Count} de {_entries.Count} linha(s) · {errors} erro(s), {warnings} aviso(s)";
    }
}
