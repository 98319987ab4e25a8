using JaltaBex.Audio;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Uma célula do calendário: dia real do mês ou preenchimento fora do mês
/// (Date nula). Marcada por ter ou não gravação no dia.
/// </summary>
public partial class CalendarDay : ObservableObject
{
    public CalendarDay(DateTime? date, DayMedia media, bool isToday)
    {
        Date = date;
        Media = media;
        IsToday = isToday;
    }

    /// <summary>
    /// Date, Media and IsToday are set once in the constructor and raise no change notifications.
    /// </summary>
    public DateTime? Date { get; }
    public DayMedia Media { get; }
    public bool IsToday { get; }

    /// <summary>Célula fora do mês exibido (sem número).</summary>
    public bool IsPlaceholder => Date is null;

    public string Text => Date is null ? "" : Date.Value.Day.ToString();

    /// <summary>
    /// Placeholder cells get no tooltip whatever Media holds, and any DayMedia value outside the
    /// three listed cases also gives null.
    /// </summary>
    public string? Tip => Date is null ? null : Media switch
    {
        DayMedia.Full => "Gravado o dia inteiro",
        DayMedia.Partial => "Gravado em parte do dia",
        DayMedia.Missing => "Sem gravação",
        _ => null,
    };

    /// <summary>
    /// The generated IsSelected property raises change notification.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
