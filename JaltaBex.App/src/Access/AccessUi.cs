using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JaltaBex.Core.Access;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App.Access;

/// <summary>
/// Controle de acesso na interface: confere permissões na sessão atual, avisa quando
/// faltam e registra quem tentou o quê.
/// </summary>
public static class AccessUi
{
    /// <summary>Texto único de negativa de permissão.</summary>
    public const string DeniedText = "Sem permissão. Fale com o administrador.";

    private static AccessSessionManager? _sessions;
    private static ILogger? _log;

    public static void Configure(AccessSessionManager sessions, ILogger log)
    {
        _sessions = sessions;
        _log = log;

        // O aviso pode vir de outra thread; repassa na thread da interface.
        sessions.Changed += (_, _) =>
        {
            // Dispatcher is null-guarded because a session change can arrive during shutdown, when
            // Current is already gone.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Changed?.Invoke(null, EventArgs.Empty));
        };
    }

    /// <summary>Sessão mudou — telas devem revalidar.</summary>
    public static event EventHandler? Changed;

    /// <summary>A trava do login está ligada?</summary>
    public static bool LoginEnabled => _sessions?.LoginRequired ?? false;

    /// <summary>Quem está logado — para registro.</summary>
    public static string Who => _sessions?.Current is { IsUnrestricted: false } c ? c.Login : "";

    /// <summary>A sessão atual pode o que a permissão pedida exige?</summary>
    public static bool Can(string permission) => _sessions?.Can(permission) ?? true;

    /// <summary>
    /// Confere a permissão e, se faltar, mostra o aviso único.
    /// Registra quem tentou o quê. Retorna se pode prosseguir.
    /// </summary>
    public static bool Allow(string permission, string action)
    {
        // With no configured session manager, Can allows everything, so the unconfigured state
        // does not lock anyone out.
        if (Can(permission))
        {
            // Granted actions are logged only when the login lock is on; otherwise there is no
            // user identity to record.
            if (LoginEnabled)
            {
                _log?.LogInformation("{Who}: {Action}", Who, action);
            }
            return true;
        }

        _log?.LogWarning("Ação recusada por falta de permissão ({Permission}){Who}: {Action}",
            permission, Who.Length > 0 ? " · " + Who : "", action);

        // The dialog is modal and the caller must read the return value to stop. Show runs on the
        // calling thread, so this method belongs on the UI thread.
        MessageBox.Show(System.Windows.Application.Current?.MainWindow,
            "Você não tem permissão para isso. Fale com o administrador.",
            "Auditor de Mídia", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }
}

/// <summary>
/// Desativa (com explicação no tooltip) o elemento que exige uma permissão.
/// Em XAML: <c>access:Require.Permission="ManageUsers"</c>.
/// Conferido de novo a cada mudança de sessão.
/// </summary>
public static class Require
{
    public static readonly DependencyProperty PermissionProperty =
        DependencyProperty.RegisterAttached("Permission", typeof(string), typeof(Require), new PropertyMetadata(null, OnPermissionChanged));

    public static string? GetPermission(DependencyObject d) => (string?)d.GetValue(PermissionProperty);
    public static void SetPermission(DependencyObject d, string? value) => d.SetValue(PermissionProperty, value);

    // Já desativado por nós (para saber quando destravar e devolver o tooltip original).
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached("Applied", typeof(bool), typeof(Require), new PropertyMetadata(false));
    private static readonly DependencyProperty OriginalToolTipProperty =
        DependencyProperty.RegisterAttached("OriginalToolTip", typeof(object), typeof(Require));

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, EventHandler> Handlers = new();

    private static void OnPermissionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el)
        {
            return;
        }

        // Ligado ou desligado enquanto o elemento está na árvore: reavalia.
        el.Loaded -= OnLoaded;
        el.Unloaded -= OnUnloaded;
        el.Loaded += OnLoaded;
        el.Unloaded += OnUnloaded;

        if (el.IsLoaded)
        {
            Apply(el);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var el = (FrameworkElement)sender;
        // Unsubscribing before subscribing keeps repeated Loaded events (reparenting, tab
        // switches) from piling up handlers.
        AccessUi.Changed -= Handler(el);
        AccessUi.Changed += Handler(el);
        Apply(el);
    }

    /// <summary>
    /// The handler is released on unload so the static event does not keep the element alive.
    /// </summary>
    private static void OnUnloaded(object sender, RoutedEventArgs e) => AccessUi.Changed -= Handler((FrameworkElement)sender);

    /// <summary>
    /// The ConditionalWeakTable gives a stable delegate per element, so -= removes the same
    /// instance that += added without holding the element strongly.
    /// </summary>
    private static EventHandler Handler(FrameworkElement element) =>
        Handlers.GetValue(element, el => (_, _) => Apply(el));

    private static void Apply(FrameworkElement element)
    {
        var permission = GetPermission(element);
        if (string.IsNullOrEmpty(permission))
        {
            return;
        }

        // Se o IsEnabled já vem de um binding, o binding manda.
        if (BindingOperations.IsDataBound(element, UIElement.IsEnabledProperty))
        {
            return;
        }

        var can = AccessUi.Can(permission);
        var applied = (bool)element.GetValue(AppliedProperty);

        // The Applied flag makes disabling and restoring happen once each, so the saved tooltip is
        // never overwritten with DeniedText.
        if (!can && !applied)
        {
            // ReadLocalValue returns UnsetValue when no local tooltip existed; the restore branch
            // then clears the tooltip instead of setting it.
            element.SetValue(OriginalToolTipProperty, element.ReadLocalValue(FrameworkElement.ToolTipProperty));
            element.IsEnabled = false;
            element.ToolTip = AccessUi.DeniedText;
            // Disabled elements do not show tooltips unless this flag is set.
            ToolTipService.SetShowOnDisabled(element, true);
            element.SetValue(AppliedProperty, true);
        }
        else if (can && applied)
        {
            // ClearValue rather than setting true, so a style or inherited value takes over again.
            element.ClearValue(UIElement.IsEnabledProperty);
            var original = element.GetValue(OriginalToolTipProperty);
            if (original == null || original == DependencyProperty.UnsetValue)
            {
                element.ClearValue(FrameworkElement.ToolTipProperty);
            }
            else
            {
                element.ToolTip = original;
            }
            element.SetValue(AppliedProperty, false);
        }
    }
}
