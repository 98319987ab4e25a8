using System.Collections.ObjectModel;
using System.Windows.Threading;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using JaltaBex.Core.Entities;
using JaltaBex.Transcription;

namespace JaltaBex.App.ViewModels;

public partial class SearchViewModel : ObservableObject, IPageLoad
{
    private const int PreviewPerInput = 5;       // hits mostrados sob cada emissora antes do "ver mais"
    private const int PageSize = 50;             // hits trazidos por vez

    private readonly TranscriptSearchService _search;
    private readonly InputService _inputs;
    private readonly ContinuousTranscriptionService _continuous;
    private readonly PlayerViewModel _player;
    private readonly Navigator _navigator;
    private readonly DispatcherTimer _debounce;
    private CancellationTokenSource? _searchCts;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private PeriodOption _selectedPeriod;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _hasSearched;   // distingue "ainda não buscou" de "zero resultados"
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _statusKind = "idle";
    [ObservableProperty] private bool _isOff;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isListAll;

    private int? _selectedInputId;
    private List<AudioInput> _registered = [];

    public int? SelectedInputId => _selectedInputId;

    /// <summary>Atualização automática: rebusca sozinha enquanto a tela está na frente,
    /// para aparecer o que for sendo transcrito.</summary>
    private static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(30);
    private readonly DispatcherTimer _autoRefresh;
    [ObservableProperty] private string _updatedText = "";
    [ObservableProperty] private string? _statusToolTip;

    public IReadOnlyList<PeriodOption> Periods { get; } =
    [
        new("hoje", "Hoje"),
        new("ontem", "Ontem"),
        new("7dias", "7 dias"),
        new("30dias", "30 dias")
    ];

    public ObservableCollection<InputFilterOption> InputFilters { get; } = new();
    public ObservableCollection<SearchGroupViewModel> Groups { get; } = new();

    /// <summary>Assinatura dos resultados da última rodada; o auto-refresh só atualiza a tela quando ela muda.</summary>
    private string _lastSignature = "";

    public bool HasResults => Groups.Count > 0;
    /// <summary>Buscou, terminou, e não veio nada: mostra o aviso de "nenhum resultado".</summary>
    public bool ShowNoResults => HasSearched && !IsSearching && Groups.Count == 0 && Error is null;
    /// <summary>Antes de qualquer busca: mostra as dicas de uso.</summary>
    public bool ShowTips => !HasSearched && !IsListAll;
    public string NoResultsText => IsListAll
        ? "Nada foi transcrito neste período. Confira se a transcrição contínua está ligada e se as emissoras estão marcadas."
        : "Nada encontrado neste período. Tente outras palavras, um período maior, ou confira se as emissoras estão marcadas para transcrição.";

    public SearchViewModel(TranscriptSearchService search, InputService inputs,
        ContinuousTranscriptionService continuous, PlayerViewModel player, Navigator navigator)
    {
        _search = search;
        _inputs = inputs;
        _continuous = continuous;
        _player = player;
        _navigator = navigator;

        _selectedPeriod = Periods[2]; // 7 dias por padrão

        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await RunSearchAsync(); };

        // O monitor pode mudar sem a busca (entra/sai arquivo) — atualiza o selo.
        var ui = System.Windows.Application.Current.Dispatcher;
        continuous.StatusChanged += (_, _) => ui.BeginInvoke(new Action(UpdateStatus));
        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        tick.Tick += (_, _) => UpdateStatus();
        tick.Start();
        UpdateStatus();

        _autoRefresh = new DispatcherTimer { Interval = AutoRefreshInterval };
        _autoRefresh.Tick += async (_, _) =>
        {
            // Só o que aparece: nada de consultar com a janela escondida.
            if (HasSearched && !IsSearching)
                await RunSearchAsync(quiet: true);
        };
    }

    public void OnShown() => _autoRefresh.Start();
    public void OnHidden() => _autoRefresh.Stop();

    public async Task LoadAsync()
    {
        UpdateStatus();
        await ReloadInputsAsync();
        // Volta igual ao que estava na frente: se listava ao vivo, continua listando
        // (e com a entrada nova aparecendo); se tinha uma busca, reabre com o que foi
        // digitado. Sem nada disso, só monta as pílulas.
        if (IsListAll || HasSearched)
            await RunSearchAsync();
        else
            BuildFilters(null);
    }

    partial void OnQueryChanged(string value)
    {
        if (IsListAll) return;
        _debounce.Stop();
        if (value.Trim().Length >= 2)
        {
            _debounce.Start();
            return;
        }
        if (value.Trim().Length == 0)
            ClearResults();
    }

    partial void OnSelectedPeriodChanged(PeriodOption value)
    {
        if (HasSearched || IsListAll)
            _ = RunSearchAsync();
    }

    partial void OnIsListAllChanged(bool value)
    {
        _debounce.Stop();
        ClearResults();
        OnPropertyChanged(nameof(NoResultsText));
        if (value || TranscriptSearchService.BuildMatchQuery(Query) is not null)
            _ = RunSearchAsync();
    }

    /// <summary>Emissoras cadastradas, ativas. Usado pelas pílulas de filtro e pela assinatura.</summary>
    private async Task ReloadInputsAsync(CancellationToken ct = default)
    {
        var all = await _inputs.GetAllAsync(ct);
        _registered = all.Where(i => i.IsActive).ToList();
    }

    /// <summary>
    /// Reconstrói as pílulas: "Todas" + uma por emissora registrada (transcrita ou não)
    /// + emissoras que estão nas transcrições mas não existem mais no cadastro.
    /// Quem não é transcrita aparece desabilitada. Emissoras com 0 resultado reaparecem
    /// com (0) — útil para localizar uma emissora específica.
    /// </summary>
    private void BuildFilters(IReadOnlyList<TranscriptInputCount>? counts)
    {
        var byId = counts?.ToDictionary(c => c.AudioInputId, c => c.Count);

        InputFilters.Clear();
        InputFilters.Add(new InputFilterOption(null, "Todas", counts?.Sum(c => c.Count), true));

        foreach (var input in _registered)
        {
            InputFilters.Add(new InputFilterOption(input.Id, input.Name,
                byId?.GetValueOrDefault(input.Id), input.ContinuousTranscription));
        }

        foreach (var c in counts ?? [])
        {
            if (_registered.All(i => i.Id != c.AudioInputId))
                InputFilters.Add(new InputFilterOption(c.AudioInputId, c.InputName, c.Count, true));
        }

        // O filtro selecionado pode ter sumido desta rodada (ex.: emissora removida):
        // volta a "Todas" em vez de ficar mostrando "0 resultados" para um filtro invisível.
        if (_selectedInputId is { } sel && InputFilters.All(f => f.InputId != sel))
            _selectedInputId = null;

        foreach (var f in InputFilters)
            f.IsSelected = f.InputId == _selectedInputId;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        _debounce.Stop();
        await RunSearchAsync();
    }

    [RelayCommand]
    private void Clear()
    {
        Query = "";
        ClearResults();
    }

    [RelayCommand]
    private async Task SelectInputAsync(InputFilterOption option)
    {
        _selectedInputId = option.InputId;
        foreach (var f in InputFilters) f.IsSelected = ReferenceEquals(f, option);
        if (HasSearched)
            await RunSearchAsync();
    }

    /// <summary>
    /// "Ver mais" tem dois papéis. Num preview (os 5 hits de uma emissora) ele abre
    /// aquela emissora com todas as ocorrências. Numa emissora aberta, ele traz a
    /// próxima página — sem isso, uma emissora grande escondia o resto do período.
    /// </summary>
    [RelayCommand]
    private async Task MoreAsync(SearchGroupViewModel group)
    {
        if (group.IsPreview)
        {
            // Avança o filtro para a emissora deste grupo; a rebusca reconstrói a lista
            // completa dela (e as próximas páginas seguem por este mesmo caminho).
            var target = InputFilters.FirstOrDefault(f => f.InputId == group.InputId);
            if (target is not null) await SelectInputAsync(target);
            return;
        }

        var more = await FetchAsync(group.InputId, PageSize, group.Hits.Count);
        foreach (var h in more)
            group.Hits.Add(new SearchHitViewModel(h));
        group.Refresh();
    }

    /// <summary>Filtra pelo que foi digitado, ou lista tudo no modo "só por período".</summary>
    private Task<List<TranscriptHit>> FetchAsync(int? inputId, int limit, int offset,
        CancellationToken ct = default)
    {
        var (from, to) = Range();
        return IsListAll
            ? _search.ListAsync(from, to, inputId, limit, offset, ct)
            : _search.SearchAsync(Query, from, to, inputId, limit, offset, ct);
    }

    [RelayCommand]
    private async Task PlayAsync(SearchHitViewModel item)
    {
        var h = item.Hit;
        await _player.LoadRecordingAsync(
            h.InputName,
            $"{h.StartUtc.ToLocalTime():dd/MM HH:mm:ss} · \"{Shorten(item.PlainText, 60)}\"",
            h.AudioInputId,
            h.StartUtc.AddSeconds(-5),
            h.EndUtc.AddSeconds(20),
            h.StartUtc,
            h.EndUtc);
    }

    [RelayCommand]
    private void Export(SearchHitViewModel item)
    {
        var h = item.Hit;
        _navigator.Go("Exportar mídia", async page =>
        {
            if (page is ExportViewModel export)
                await export.PrefillAsync(
                    h.AudioInputId,
                    h.StartUtc.AddSeconds(-10),
                    h.EndUtc.AddSeconds(20),
                    $"busca_{h.StartUtc.ToLocalTime():yyyyMMdd_HHmmss}");
        });
    }

    [RelayCommand]
    private void OpenSettings() => _navigator.Go("Configurações");

    private async Task RunSearchAsync(bool quiet = false)
    {
        if (!quiet) Error = null;

        if (!IsListAll && TranscriptSearchService.BuildMatchQuery(Query) is null)
        {
            ClearResults();
            return;
        }

        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        if (!quiet) IsSearching = true;

        try
        {
            // Emissoras adicionadas depois da entrada na tela entram aqui também.
            await ReloadInputsAsync(cts.Token);
            var (from, to) = Range();
            // Uma passada: a contagem traz o total, a assinatura (o que o auto-refresh compara)
            // e as pílulas.
            var counts = IsListAll
                ? await _search.CountAllByInputAsync(from, to, cts.Token)
                : await _search.CountByInputAsync(Query, from, to, cts.Token);
            if (cts.IsCancellationRequested) return;
            // O cadastro entra na assinatura: uma emissora nova chega sem nenhum hit,
            // e sem isso ela nunca apareceria na listagem sem filtro.
            var signature = string.Join(";", _registered.Select(i => $"{i.Id}:{i.Name}:{i.ContinuousTranscription}"))
                + "|" + string.Join(";", counts.Select(c => $"{c.AudioInputId}={c.Count}"));
            var changed = signature != _lastSignature;
            MarkUpdated();

            // Auto-atualização: nada aconteceu na transcrição → não mexe na tela
            // (mexer tiraria a linha e o scroll do áudio que está tocando no player).
            if (quiet && !changed) return;
            _lastSignature = signature;

            var total = counts.Sum(c => c.Count);
            BuildFilters(counts);

            Summary = IsListAll
                ? total switch
                {
                    0 => "Nada transcrito no período",
                    1 => "1 frase transcrita",
                    _ => $"{total} frases transcritas em {counts.Count} emissora(s)"
                }
                : total switch
                {
                    0 => "Nenhuma menção encontrada",
                    1 => "1 menção encontrada",
                    _ => $"{total} menções em {counts.Count} emissora(s)"
                };
            HasSearched = true;

            // Monta um grupo por emissora com resultado (prévia ou lista completa, conforme o filtro).
            await LoadGroupsAsync(cts.Token);
        }
        catch (OperationCanceledException) { /* digitou de novo; a outra rodada assume */ }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            if (!quiet)
                Error = $"Não foi possível buscar: {ex.Message}";
        }
        finally
        {
            if (ReferenceEquals(_searchCts, cts)) IsSearching = false;
            NotifyViewState();
        }
    }

    /// <summary>
    /// (Re)carrega cada emissora que tem resultado. Com uma emissora selecionada, mantém
    /// as páginas que já foram trazidas pelo "ver mais", para o auto-refresh não voltar
    /// para o preview de 5; sem filtro, mostra o preview de cada emissora.
    /// </summary>
    private async Task LoadGroupsAsync(CancellationToken ct = default)
    {
        var withHits = InputFilters.Where(f => f.InputId.HasValue && f.Count > 0).ToList();
        var groups = new List<SearchGroupViewModel>();
        var loaded = Groups.Where(g => !g.IsPreview).ToDictionary(g => g.InputId, g => g.Hits.Count);

        foreach (var f in withHits.Where(c => _selectedInputId is null || c.InputId == _selectedInputId))
        {
            var full = _selectedInputId is not null;
            var group = new SearchGroupViewModel(f.InputId!.Value, f.Name, f.Count, IsListAll) { IsPreview = !full };
            var limit = full ? Math.Max(PageSize, loaded.GetValueOrDefault(f.InputId!.Value)) : PreviewPerInput;
            foreach (var h in await FetchAsync(f.InputId, limit, 0, ct))
                group.Hits.Add(new SearchHitViewModel(h));
            group.Refresh();

            // Ordem mantida: emissoras com resultado, na ordem do filtro.
            groups.Add(group);
        }

        Groups.Clear();
        foreach (var g in groups) Groups.Add(g);
        NotifyViewState();
    }

    /// <summary>Carimbo da última consulta feita (mesmo quando não mudou nada).</summary>
    private void MarkUpdated() =>
        UpdatedText = $"Atualiza sozinha a cada {AutoRefreshInterval.TotalSeconds:0} s · última às {DateTime.Now:HH:mm:ss}";

    private void ClearResults()
    {
        _searchCts?.Cancel();
        Groups.Clear();
        _lastSignature = "";
        UpdatedText = "";
        HasSearched = false;
        BuildFilters(null);
        Summary = "";
        Error = null;
        NotifyViewState();
    }

    private void NotifyViewState()
    {
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(ShowNoResults));
        OnPropertyChanged(nameof(ShowTips));
    }

    private (DateTime from, DateTime to) Range()
    {
        var today = DateTime.Today;
        var (from, to) = SelectedPeriod.Key switch
        {
            "hoje" => (today, today.AddDays(1)),
            "ontem" => (today.AddDays(-1), today),
            "30dias" => (today.AddDays(-29), today.AddDays(1)),
            _ => (today.AddDays(-6), today.AddDays(1)),
        };
        return (from.ToUniversalTime(), to.ToUniversalTime());
    }

    private void UpdateStatus()
    {
        var s = _continuous.Status;
        IsOff = s.State == ContinuousState.Off;
        (StatusText, StatusKind) = s.State switch
        {
            ContinuousState.Off => ("Transcrição contínua desligada", "idle"),
            ContinuousState.NoModel => ("Modelo de transcrição não baixado", "warn"),
            ContinuousState.NoInputs => ("Nenhuma emissora marcada para transcrever", "warn"),
            ContinuousState.Working when s.OldestPendingUtc is { } oldest
                && DateTime.UtcNow - oldest > TimeSpan.FromMinutes(5)
                => (
                    $"Transcrição atrasada {FormatDelay(DateTime.UtcNow - oldest)} · {s.PendingMinutes} min na fila{Forecast(s)}",
                    s.CatchUp().Item1 ? "warn" : "error"),
            ContinuousState.Working =>
                ($"Transcrevendo · {s.InputCount} emissora(s){Pace(s)}", "ok"),
            _ => ($"Transcrição em dia · {s.InputCount} emissora(s){Pace(s)}", "ok"),
        };
        StatusToolTip = s.State is ContinuousState.Working
            ? Explain(s)
            : null;
    }

    /// <summary>Tempo estimado até zerar o que está pendente — serve tanto para o
    /// atraso parado (mostra quando vai voltar) quanto para o que só está crescendo
    /// (avisa que não acompanha, em vez de parecer que "está transcrevendo" normal).</summary>
    private static string Forecast(ContinuousStatus s)
    {
        var (catchUp, drainTime) = s.CatchUp();
        if (!catchUp) return $" · não acompanha: {s.InputCount} emissora(s) × {s.SecondsPerAudioMinute:0} s = " +
                             $"{s.InputCount * s.SecondsPerAudioMinute:0} s de processamento por minuto";
        return drainTime is { } t
            ? $" · em dia em ~{FormatDelay(t)}"
            : " · medindo o ritmo…";
    }

    /// <summary>Explicação que aparece ao passar o mouse sobre o selo: o que cada
    /// número quer dizer e, com os dados medidos, se esta máquina acompanha o ar.</summary>
    private static string Explain(ContinuousStatus s)
    {
        var text = "Cada arquivo de 1 minuto entra na fila quando fecha, mais 80 s de folga; por isso o texto " +
            "mais recente fica sempre uns 2–3 min atrás do ar. \"Atrasada\" aparece acima de 5 min: é a idade do " +
            "minuto mais antigo ainda não transcrito; \"na fila\" soma os minutos pendentes de todas as emissoras.";
        if (s.SecondsPerAudioMinute is { } rate && s.EstimatedCapacity is { } cap)
        {
            text += $"\n\nRitmo medido: {rate:0.0} s para transcrever 1 min de áudio com fala → esta máquina acompanha " +
                    $"~{cap:0.#} emissora(s) em tempo real; há {s.InputCount} marcada(s). Gravação, auditorias e streams " +
                    "dividem o processador com a transcrição.";
        }
        if (!s.CatchUp().Item1)
            text += "\n\nNo ritmo atual a fila só cresce: desmarque alguma emissora da transcrição contínua " +
                    "(Configurações → Transcrição) ou use uma máquina mais rápida. O que passar de 6 h de " +
                    "atraso deixa de ser transcrito.";
        return text;
    }

    private static string Pace(ContinuousStatus s) => s.SecondsPerAudioMinute is { } rate
        ? $" · {rate:0.0} s por minuto de áudio"
        : "";

    private static string FormatDelay(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{(int)t.TotalMinutes} min";

    private static string Shorten(string s, int max) =>
        s.Length <= max ? s : s[..max].TrimEnd() + "…";
}
