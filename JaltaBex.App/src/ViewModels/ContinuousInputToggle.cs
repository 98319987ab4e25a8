using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Um toggle de monitoramento contínuo. Cada instância rastreia o estado
/// de UI de um único input.
/// </summary>
public partial class ContinuousInputToggle : ObservableObject
{
    public ContinuousInputToggle(int inputId, string name)
    {
        InputId = inputId;
        Name = name;
    }

    /// <summary>
    /// Id and name are fixed at construction; only the toggle state changes.
    /// </summary>
    public int InputId { get; }
    public string Name { get; }

    /// <summary>
    /// The toolkit generates IsChecked from this field, raising PropertyChanged; bind to IsChecked,
    /// not the field.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;
}
