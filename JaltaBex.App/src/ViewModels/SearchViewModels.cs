using System.Collections.ObjectModel;
using System.Globalization;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>Escolha de período. <see cref="Key"/> é o valor estável; <see cref="Label"/> o que aparece.</summary>
public record PeriodOption(string Key, string Label);

/// <summary>Opção do filtro de entrada.</summary>
public partial class InputFilterOption : ObservableObject
{
	private readonly int? _count;

	public InputFilterOption(int? inputId, string name, int? count, bool isTranscribed = true)
	{
		_count = count;
		InputId = inputId;
		Name = name;
		Count = count ?? 0;
		IsTranscribed = isTranscribed;
	}

	/// <summary>Nulo = todas as entradas.</summary>
	public int? InputId { get; }
	public string Name { get; }
	public int Count { get; }

	/// <summary>
	/// The count appears in the label only when one was given; a null count shows just the name,
	/// while Count reads 0.
	/// </summary>
	public string Label => _count is { } c ? $"{Name} ({c})" : Name;

	/// <summary>
	/// Emissora fora da transcrição contínua: aparece ao lado das demais, mas a busca
	/// avisa que ela não está entre os resultados. O operador precisa saber o motivo.
	/// </summary>
	public bool IsTranscribed { get; }

	public string? ToolTip => IsTranscribed
		? null
		: "Esta emissora não está na transcrição contínua. Marque-a em Configurações → Transcrição (ou ao editar a entrada).";

	[ObservableProperty] private bool _isSelected;
}

/// <summary>Um trecho encontrado. O nome da emissora está no grupo, não na linha.</summary>
public class SearchHitViewModel
{
	public SearchHitViewModel(TranscriptHit hit) => Hit = hit;

	public TranscriptHit Hit { get; }

	/// <summary>
	/// Day and time use local time. A hit near midnight UTC can therefore show a different day than
	/// its stored value.
	/// </summary>
	public string Day => Hit.StartUtc.ToLocalTime().ToString("dd/MM", _ptBr);
	public string Time => Hit.StartUtc.ToLocalTime().ToString("HH:mm:ss", _ptBr);
	public string Snippet => Hit.Snippet;

	/// <summary>O trecho sem os marcadores, para o painel lateral.</summary>
	public string PlainText =>
		Hit.Snippet.Replace(TranscriptSearchService.MarkStart.ToString(), "").Replace(TranscriptSearchService.MarkEnd.ToString(), "");

	private static readonly CultureInfo _ptBr = CultureInfo.GetCultureInfo("pt-BR");
}

/// <summary>Um grupo de resultados de uma mesma emissora.</summary>
public partial class SearchGroupViewModel : ObservableObject
{
	private readonly bool _isListAll;

	public SearchGroupViewModel(int inputId, string name, int count, bool isListAll = false)
	{
		_isListAll = isListAll;
		InputId = inputId;
		Name = name;
		Count = count;
		Hits = new ObservableCollection<SearchHitViewModel>();
	}

	public int InputId { get; }
	public string Name { get; }

	/// <summary>Total de menções encontradas (não o que está carregado ainda).</summary>
	public int Count { get; }

	/// <summary>
	/// Whole-list results are counted as sentences, and filtered searches as mentions, with the
	/// singular used only when the count is exactly 1.
	/// </summary>
	public string CountText => _isListAll
		? (Count == 1 ? "1 frase" : $"{Count} frases")
		: (Count == 1 ? "1 menção" : $"{Count} menções");

	public ObservableCollection<SearchHitViewModel> Hits { get; }

	/// <summary>Ainda há trechos desta emissora além dos carregados.</summary>
	public bool HasMore => Hits.Count < Count;

	/// <summary>
	/// In preview the button leads to the station's own results, and otherwise it shows how many
	/// are left, e.g. Count 40 with 15 loaded gives "25 restantes".
	/// </summary>
	public string MoreText => IsPreview
		? $"Ver todas as {Count} de {Name}"
		: $"Carregar mais ({Count - Hits.Count} restantes)";

	/// <summary>
	/// Adding to Hits does not notify these derived properties, so callers must call this after
	/// each page is appended.
	/// </summary>
	public void Refresh()
	{
		OnPropertyChanged(nameof(HasMore));
		OnPropertyChanged(nameof(MoreText));
	}

	/// <summary>
	/// Emissora vinda da busca sem filtro: só uma amostra das menções dela.
	/// O botão deixa de ser "carregar mais" e leva aos resultados dela sozinha —
	/// onde aparecem todas, paginadas como qualquer outro resultado.
	/// </summary>
	[ObservableProperty] private bool _isPreview;
}
