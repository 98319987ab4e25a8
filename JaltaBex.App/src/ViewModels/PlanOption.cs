/*
 * Wraps one plan's licensing data for display, turning its fields into ready-made text and pairing
 * a fixed current-plan flag with a bindable selection flag.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JaltaBex.Core.Licensing;

namespace JaltaBex.App.ViewModels;

public partial class PlanOption(PlanInfo info, bool isCurrent) : ObservableObject
{
    public PlanInfo Info { get; } = info;

    public string Name => Info.Nome;
    public string InputsText => $"{Info.Entradas} entrada(s)";
    /// <summary>
    /// Always uses pt-BR formatting whatever the machine culture, so 1234.5 shows as "R$ 1.234,50 /
    /// mês".
    /// </summary>
    public string PriceText => $"R$ {Info.PrecoMensal.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} / mês";
    public string Description => Info.Descricao;
    public bool IsCurrent { get; } = isCurrent;

    /// <summary>
    /// The toolkit generates an IsSelected property that raises change notifications.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
