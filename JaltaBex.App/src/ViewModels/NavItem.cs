using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Um destino do menu: o título (o mesmo que <see cref="Navigator.Go"/> usa), a página que ele abre e as
/// permissões que o liberam (basta uma).
/// </summary>
public partial class NavItem : ObservableObject
{
    private readonly Func<object> _createPage;

    public NavItem(string title, Func<object> createPage, params string[] anyOf)
    {
        Title = title;
        _createPage = createPage;
        AnyOf = anyOf;
    }

    public string Title { get; }

    /// <summary>Permissões que liberam o destino; a sessão precisa de ao menos uma.</summary>
    public IReadOnlyList<string> AnyOf { get; }

    [ObservableProperty] private bool _isAllowed;

    [ObservableProperty] private bool _isSelected;

    /// <summary>O item passou a selecionado (clique no menu ou navegação pelo título).</summary>
    public event EventHandler? Selected;

    partial void OnIsSelectedChanged(bool value)
    {
        if (value)
        {
            Selected?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Cria a página (o view-model) do destino.</summary>
    public object CreatePage() => _createPage();
}
