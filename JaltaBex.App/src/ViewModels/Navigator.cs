namespace JaltaBex.App.ViewModels;

/// <summary>
/// Pedido de navegação entre destinos. <paramref name="Configure"/>, quando presente, prepara a
/// página recém-criada no lugar da carga padrão.
/// </summary>
public record NavigationRequest(string Title, Func<object, Task>? Configure);

/// <summary>
/// Porta de navegação entre destinos. Atendida pela casca (<c>MainViewModel.GoTo</c>) e usada por
/// quem navega sem conhecer o container de páginas da janela.
/// </summary>
public sealed class Navigator
{
    /// <summary>
    /// Raised synchronously, so the shell handles the request before Go returns.
    /// </summary>
    public event EventHandler<NavigationRequest>? Requested;
    /// <summary>
    /// Titles must match a menu item exactly; unknown or disallowed titles are ignored.
    /// </summary>
    public void Go(string title, Func<object, Task>? configure = null)
        => Requested?.Invoke(this, new NavigationRequest(title, configure));
}
