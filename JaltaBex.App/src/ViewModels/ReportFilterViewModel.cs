using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;

namespace JaltaBex.App.ViewModels;

// Uma linha da grade de spots: um spot do cliente (nomenclatura + anunciante).
// "Cada cliente nomeia os commercials do jeito dele":
// o spot é a linha fiscal contratada, a faixa que bate no ar é só a evidência.
public partial class SpotChoice(SpotOption spot) : ObservableObject
{
	[ObservableProperty] private bool _isChecked;

	public SpotOption Spot { get; } = spot;

	// O nome do commercial como o cliente o conhece.
	public string Text => Spot.Name;

	// Código do material, anunciante e a entrada de onde veio o registro.
	public string Detail =>
		string.Join(" · ", new[] { Spot.Code, Spot.Advertiser, Spot.InputName }
			.Where(x => !string.IsNullOrWhiteSpace(x)));

	/// <summary>
	/// The search covers the name, code and advertiser, but not InputName.
	/// </summary>
	public bool Matches(string text)
		=> Spot.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
			|| Spot.Code.Contains(text, StringComparison.CurrentCultureIgnoreCase)
			|| Spot.Advertiser.Contains(text, StringComparison.CurrentCultureIgnoreCase);
}

public partial class ReportFilterViewModel : ObservableObject
{
	/// <summary>
	/// A fixed culture keeps formatting and parsing the same on any machine locale.
	/// </summary>
	private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

	public const string AllAdvertisers = "Todos os anunciantes";

	private readonly InputService _inputs;
	private readonly ScheduleService _schedule;

	[ObservableProperty] private string _fromDate;
	[ObservableProperty] private string _toDate;
	[ObservableProperty] private bool _showTimes;
	[ObservableProperty] private string _fromTime;
	[ObservableProperty] private string _toTime;
	[ObservableProperty] private Option<int?>? _selectedInput;
	[ObservableProperty] private string _selectedAdvertiser;
	[ObservableProperty] private string? _advertiserHint;
	[ObservableProperty] private bool _showSpots;
	[ObservableProperty] private bool _isSpotPickerOpen;
	[ObservableProperty] private string _spotSearch;

	public ReportFilterViewModel(InputService inputs, ScheduleService schedule)
	{
		_inputs = inputs;
		_schedule = schedule;
		InputOptions = [];
		Advertisers = [];
		// The filter starts on today only, with times covering the whole day.
		_fromDate = DateTime.Today.ToString("dd/MM/yyyy", PtBr);
		_toDate = DateTime.Today.ToString("dd/MM/yyyy", PtBr);
		_fromTime = "00:00";
		_toTime = "23:59";
		_selectedAdvertiser = AllAdvertisers;
		_spotSearch = "";
		VisibleSpots = [];
	}

	public ObservableCollection<Option<int?>> InputOptions { get; }
	public ObservableCollection<string> Advertisers { get; }

	/// <summary>Entrada escolhida; null = todas.</summary>
	public int? InputId => SelectedInput?.Value;

	/// <summary>Entrada só quando uma foi escolhida. Com "Todas" fica null — a legenda
	/// do app não herda a escolha em silêncio.</summary>
	public string? InputName => SelectedInput?.Value is not null ? SelectedInput.Text : null;

	public string? Advertiser =>
		SelectedAdvertiser is AllAdvertisers ? null : SelectedAdvertiser;

	/// <summary>Spots que passam pela busca da grade (os demais completam as
	/// linhas escolhidas, para poderem ser desmarcados).</summary>
	public ObservableCollection<SpotChoice> VisibleSpots { get; }

	/// <summary>
	/// Os spots escolhidos na grade: o que o cliente contratou e quer medir. Null
	/// (grade sem marcação) = nenhum spot na conta, o relatório é corrida material
	/// (faixas do catálogo, em qualquer fonte). Com marcação, a conta é só a do
	/// que está marcado — entre as fontes que registram spot neste relatório.
	/// </summary>
	public IReadOnlyList<int>? SpotIds =>
		_spots.Any(s => s.IsChecked) ? _spots.Where(s => s.IsChecked).Select(s => s.Spot.Id).ToList() : null;

	public IReadOnlyList<string>? SpotNames =>
		_spots.Where(s => s.IsChecked).Select(s => s.Spot.Name).ToList();

	public string SpotSummary => _spots.Count(s => s.IsChecked) switch
	{
		0 => "Todos os spots",
		1 => _spots.First(s => s.IsChecked).Text,
		var n => $"{n} spots escolhidos",
	};

	private readonly List<SpotChoice> _spots = [];
	private bool _loading;

	partial void OnSelectedInputChanged(Option<int?>? value)
	{
		if (ShowSpots && !_loading)
			_ = LoadSpotsAsync();
	}

	partial void OnSelectedAdvertiserChanged(string value)
	{
		if (ShowSpots && !_loading)
			_ = LoadSpotsAsync();
	}

	partial void OnSpotSearchChanged(string value) => FilterSpots();

	private async Task LoadSpotsAsync()
	{
		// Marcar spots e depois mudar o filtro não pode apagar a escolha.
		var keep = _spots.Where(s => s.IsChecked).Select(s => s.Spot.Id).ToHashSet();
		var all = await _schedule.GetSpotOptionsAsync(InputId, Advertiser);
		// The old rows are detached so they stop raising SpotSummary after they are discarded.
		foreach (var old in _spots)
			old.PropertyChanged -= OnSpotChecked;
		_spots.Clear();
		foreach (var spot in all)
		{
			// IsChecked is set before the handler is attached, so restoring a row raises no event.
			// The summary is raised once, at the end.
			var choice = new SpotChoice(spot) { IsChecked = keep.Contains(spot.Id) };
			choice.PropertyChanged += OnSpotChecked;
			_spots.Add(choice);
		}
		FilterSpots();
		OnPropertyChanged(nameof(SpotSummary));
	}

	private void OnSpotChecked(object? sender, PropertyChangedEventArgs e)
		=> OnPropertyChanged(nameof(SpotSummary));

	private void FilterSpots()
	{
		var search = SpotSearch.Trim();
		VisibleSpots.Clear();
		// An empty or blank search shows every spot.
		foreach (var spot in _spots.Where(s => search.Length == 0 || s.Matches(search)))
			VisibleSpots.Add(spot);
	}

	[RelayCommand]
	private void AllSpots()
	{
		// This unchecks every spot, including rows hidden by the search.
		foreach (var spot in _spots)
			spot.IsChecked = false;
	}

	[RelayCommand]
	private void CheckVisibleSpots()
	{
		// Only the rows that pass the search are checked. Hidden rows keep their state.
		foreach (var spot in VisibleSpots)
			spot.IsChecked = true;
	}

	/// <summary>Recarrega as entradas e a lista de anunciantes do banco,
	/// preservando os filtros escolhidos se ainda existirem.</summary>
	public async Task LoadAsync()
	{
		// While the lists are rebuilt, this flag stops the SelectedInput and SelectedAdvertiser
		// handlers from starting spot reloads. One reload runs at the end instead.
		_loading = true;
		var keepInput = SelectedInput?.Value;
		InputOptions.Clear();
		InputOptions.Add(new Option<int?>(null, "Todas as entradas"));
		// Active inputs are listed first, because false sorts before true. The source order is
		// kept within each group.
		foreach (var input in (await _inputs.GetAllAsync()).OrderBy(i => !i.IsActive))
			InputOptions.Add(new Option<int?>(input.Id, input.DisplayName));
		// If the input that was chosen before is gone, the choice falls back to "Todas as
		// entradas" at index 0.
		SelectedInput = InputOptions.FirstOrDefault(o => o.Value == keepInput) ?? InputOptions[0];

		var keepAdvertiser = SelectedAdvertiser;
		Advertisers.Clear();
		Advertisers.Add(AllAdvertisers);
		foreach (var a in await _schedule.GetAdvertisersAsync())
			Advertisers.Add(a);
		// An advertiser that has disappeared falls back to AllAdvertisers, which means no
		// advertiser filter.
		SelectedAdvertiser = Advertisers.Contains(keepAdvertiser) ? keepAdvertiser : AllAdvertisers;
		_loading = false;
		if (ShowSpots)
			await LoadSpotsAsync();
	}

	[RelayCommand]
	private void QuickRange(string range)
	{
		var today = DateTime.Today;
		var (from, to) = range switch
		{
			"ontem" => (today.AddDays(-1), today.AddDays(-1)),
			"7dias" => (today.AddDays(-6), today),
			"mes" => (new DateTime(today.Year, today.Month, 1), today),
			"mespassado" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1),
				new DateTime(today.Year, today.Month, 1).AddDays(-1)),
			_ => (today, today), // hoje
		};
		FromDate = from.ToString("dd/MM/yyyy", PtBr);
		ToDate = to.ToString("dd/MM/yyyy", PtBr);
		FromTime = "00:00";
		ToTime = "23:59";
	}

	/// <summary>Período fechado em hora local: início inclusivo e fim exclusivo
	/// (o minuto final do 'até' entra na faixa).</summary>
	public string? TryGetRange(out DateTime startLocal, out DateTime endLocalExclusive)
	{
		endLocalExclusive = startLocal = default;
		// Dates are validated before times, so a bad date is reported even when the times are also
		// bad.
		if (TryGetPeriod(out var fromDate, out var toDate) is { } dateError) return dateError;

		// Without ShowTimes, the typed FromTime and ToTime are ignored and the range covers the
		// whole of each day.
		var fromTime = TimeOnly.MinValue;
		var toTime = new TimeOnly(23, 59);
		if (ShowTimes)
		{
			if (!TimeOnly.TryParseExact(FromTime.Trim(), ["HH:mm", "H:mm"],
					PtBr, DateTimeStyles.None, out fromTime)
				|| !TimeOnly.TryParseExact(ToTime.Trim(), ["HH:mm", "H:mm"],
					PtBr, DateTimeStyles.None, out toTime))
				return "Horas inválidas. Use hh:mm.";
		}

		startLocal = fromDate.ToDateTime(fromTime);
		// The 'até' minute is inclusive, so one minute is added to get an exclusive end. For
		// example, an end of 10/03/2026 23:59 becomes 11/03/2026 00:00.
		endLocalExclusive = toDate.ToDateTime(toTime).AddMinutes(1); // o 'até' é inclusivo
		// A single minute is a valid range: 10:00 to 10:00 on the same day gives an end of 10:01,
		// which is after the start. Only an end earlier than the start is rejected.
		return endLocalExclusive <= startLocal ? "O fim precisa ser depois do início." : null;
	}

	/// <summary>
	/// Só o período (datas fechadas, inclusivo dos dois lados), sem hora. Cômputo
	/// de spots é por dia da exibição: a hora do filtro
	/// de emissões some aqui — o conjunto de spots do relatório é do dia inteiro.
	/// </summary>
	public string? TryGetPeriod(out DateOnly from, out DateOnly to)
	{
		to = default;
		// The short format also accepts dates without leading zeros, such as 5/3/2026.
		if (!DateOnly.TryParseExact(FromDate.Trim(), ["dd/MM/yyyy", "d/M/yyyy"],
				PtBr, DateTimeStyles.None, out from)
			|| !DateOnly.TryParseExact(ToDate.Trim(), ["dd/MM/yyyy", "d/M/yyyy"],
				PtBr, DateTimeStyles.None, out to))
			return "Datas inválidas. Use dd/MM/aaaa.";
		return to < from ? "A data final é anterior à inicial." : null;
	}
}
