using System.Collections.ObjectModel;
using System.Globalization;
using JaltaBex.App.Access;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Linha da grade: o horário, a entrada, o plano e o que de fato tocou.
/// Separar a cor da string (e mandar os consumidores consultarem
/// <see cref="StatusText.For"/>) só convidava a divergência entre a grade e o diário.
/// </summary>
public class ScheduleRowViewModel
{
    public ScheduleRowViewModel(ScheduleItem item, DateTime nowUtc)
    {
        Item = item;
        (StatusLabel, StatusKind) = StatusText.For(item, nowUtc);
        Detail = StatusText.Detail(item, nowUtc);
    }

    public ScheduleItem Item { get; }

    /// Horário em que o anunciante comprou — o "quando" da grade.
    public string Time => Item.ScheduledUtc.ToLocalTime().ToString("HH:mm:ss");

    public string SpotName => Item.Spot?.Name ?? "";
    public string SpotCode => Item.Spot?.Code ?? "";
    public string InputName => Item.AudioInput?.Name ?? "";
    public string Tolerance => $"± {Item.ToleranceSeconds} s";
    /// <summary>
    /// A slot is open only when it was found by scanning the recordings of an open period
    /// (OpenScheduleScanner, fingerprint match) rather than booked.
    /// </summary>
    public bool IsOpen => Item.Source == ScheduleSource.Open;

    public string StatusLabel { get; }

    /// ok / warn / error / info / idle — decide a cor da pílula no XAML.
    public string StatusKind { get; }
    public string Detail { get; }

    /// <summary>
    /// A slot can be removed only while it has no result.
    /// </summary>
    public bool CanDelete => Item.Result == null;
}

public record StatusCount(string Label, int Count, string Kind);

public partial class ScheduleViewModel : ObservableObject, IPageLoad
{
	private readonly ScheduleService _schedule;
	private readonly InputService _inputs;
	private bool _loading;
	private int _reloadVersion;

	[ObservableProperty] private DateOnly _day = DateOnly.FromDateTime(DateTime.Today);

	/// Data exibida, p.ex. "quinta-feira, 14 de maio de 2026".
	[ObservableProperty] private string _dayText = "";

	[ObservableProperty] private Option<int?> _selectedInput;

	[ObservableProperty] private bool _isEmpty;

	public ObservableCollection<ScheduleRowViewModel> Rows { get; } = new();
	public ObservableCollection<Option<int?>> InputOptions { get; } = new();
	public ObservableCollection<StatusCount> Counts { get; } = new();

	public ScheduleViewModel(ScheduleService schedule, InputService inputs)
	{
		_schedule = schedule;
		_inputs = inputs;

		// Atualiza ao plano mudar, e também a cada 30 segundos: a janela desliza na
		// transmissão, e o status de cada linha depende da hora atual.
		schedule.Changed += (_, _) =>
			System.Windows.Application.Current.Dispatcher.BeginInvoke(async () => await ReloadAsync());

		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
		timer.Tick += async (_, _) => await ReloadAsync();
		timer.Start();
	}

	public async Task LoadAsync()
	{
		// Raised while the options are rebuilt, so that setting SelectedInput below does not start
		// a reload against a half-filled list; a single reload runs once the list is complete.
		_loading = true;

		InputOptions.Clear();
		InputOptions.Add(new Option<int?>(null, "Todas as entradas"));
		// Active inputs come first because false sorts before true; the source order is kept
		// within each group.
		foreach (var input in (await _inputs.GetAllAsync()).OrderBy(i => !i.IsActive))
			InputOptions.Add(new Option<int?>(input.Id, input.DisplayName));
		// The first entry always exists, because the "all inputs" option (null) is added before
		// the loop.
		SelectedInput = InputOptions[0];

		_loading = false;
		await ReloadAsync();
	}

	/// <summary>
	/// The reload is not awaited, so the property setter returns at once and errors are not
	/// observed here.
	/// </summary>
	partial void OnDayChanged(DateOnly value) => _ = ReloadAsync();

	partial void OnSelectedInputChanged(Option<int?> value) => _ = ReloadAsync();

	[RelayCommand] private void PreviousDay() => Day = Day.AddDays(-1);
	[RelayCommand] private void NextDay() => Day = Day.AddDays(1);
	[RelayCommand] private void Today() => Day = DateOnly.FromDateTime(DateTime.Today);

	[RelayCommand]
	private async Task DeleteAsync(ScheduleRowViewModel row)
	{
		// Without the grade.editar permission the method returns without deleting and without any
		// further message.
		if (!AccessUi.Allow("grade.editar", "Remover horário da grade"))
			return;

		try
		{
			await _schedule.DeleteAsync(row.Item.Id);
		}
		catch (InvalidOperationException ex)
		{
			System.Windows.MessageBox.Show(ex.Message, "Remover horário");
		}
	}

	private async Task ReloadAsync()
	{
		if (_loading)
			return;

		// PT-BR: nome do dia, dado a data exata que o operador está vendo.
		var raw  = Day.ToString("dddd, dd 'de' MMMM 'de' yyyy", PtBr);
		// Capitalises only the first letter of the culture's lowercase day name, e.g.
		// "quinta-feira" becomes "Quinta-feira". The format always yields text, so raw[0] exists.
		DayText  = char.ToUpper(raw[0]) + raw[1..];

		// Every row is judged against the same instant, so counts and pills cannot disagree about
		// a slot that is crossing its window.
		var now   = DateTime.UtcNow;
		var version = ++_reloadVersion;
		var items = await _schedule.GetDayAsync(Day, SelectedInput?.Value);
		if (version != _reloadVersion)
			return;

		Rows.Clear();
		foreach (var item in items)
			Rows.Add(new ScheduleRowViewModel(item, now));
		IsEmpty = Rows.Count == 0;

		// Os contadores do topo saem das próprias linhas — mesma fonte, mesma conta.
		Counts.Clear();
		// Grouping uses both the label and the kind, so two labels that share a colour are counted
		// separately.
		foreach (var group in Rows.GroupBy(r => (r.StatusLabel, r.StatusKind))
		                          .OrderBy(g => Order(g.Key.StatusKind)))
		{
			Counts.Add(new StatusCount(group.Key.StatusLabel, group.Count(), group.Key.StatusKind));
		}
	}

	/// <summary>
	/// Kinds not listed, including "idle", sort last.
	/// </summary>
	private static int Order(string kind) => kind switch
	{
		"ok"    => 0,
		"warn"  => 1,
		"error" => 2,
		"info"  => 3,
		_       => 4,
	};

	private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
