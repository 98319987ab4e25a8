using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JaltaBex.App.ViewModels;
using JaltaBex.Core.Tour;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App.Tour;

/// <summary>
/// Guia passo a passo das telas. Conecta o <c>MainWindow</c> e o <c>TourOverlay</c>: escolhe o
/// roteiro da tela atual, executa as ações que armam o cenário de cada passo, desliza a janela até
/// o elemento que o passo explica, marca essa área e a acompanha enquanto o layout se mexe.
///
/// Os alvos são nomes WPF (<c>x:Name</c>) traduzidos para <see cref="FrameworkElement"/>.
/// A tela de cada roteiro vem da tabela <see cref="Keys"/>. O roteiro fica no recurso
/// <c>tours.json</c> e é lido por <see cref="TourBook"/>.
///
/// O roteiro <b>boasvindas</b> é oferecido enquanto não foi visto; os demais são oferecidos ao chegar
/// na tela pela primeira vez. O checkbox de não oferecer desliga a oferta automática.
/// </summary>
public sealed class TourService(ILogger<TourService> log)
{
    /// <summary>Tela do view-model → chave do tour. Telas ausentes não têm guia.</summary>
    private static readonly IReadOnlyDictionary<Type, string> Keys = new Dictionary<Type, string>
    {
        [typeof(LiveViewModel)] = "aovivo",
        [typeof(InputsViewModel)] = "entradas",
        [typeof(ScheduleViewModel)] = "grade",
        [typeof(SpotsViewModel)] = "spots",
        [typeof(AuditViewModel)] = "auditoria",
        [typeof(SearchViewModel)] = "busca",
        [typeof(ExportViewModel)] = "exportar",
        [typeof(ReportsViewModel)] = "relatorios",
        [typeof(AlertsViewModel)] = "alertas",
        [typeof(SettingsViewModel)] = "configuracoes",
        [typeof(LicenseViewModel)] = "licenca",
        [typeof(LogsViewModel)] = "logs",
        [typeof(AboutViewModel)] = "sobre",
    };

    private readonly IReadOnlyDictionary<string, TourDefinition> _book = Load();
    private Window? _window;
    private TourOverlay? _overlay;
    private Func<object?>? _currentPage;
    /// <summary>
    /// The timer polls the target position because layout changes inside the window (scrolling,
    /// expanders) raise no window event. SizeChanged only covers resizing.
    /// </summary>
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private string? _key;
    private IReadOnlyList<TourStep> _steps = [];
    private int _index;
    private ITourHost? _host;
    private bool _actionsRan;
    private FrameworkElement? _element;
    private int _showVersion;

    public bool IsRunning => _key is not null;

    // O livro é do arquivo de recursos embutido; sem o arquivo o serviço não é criado,
    // em vez de abrir silenciosamente sem guia.
    private static IReadOnlyDictionary<string, TourDefinition> Load()
    {
        using var stream = typeof(TourService).Assembly.GetManifestResourceStream("JaltaBex.App.Tour.tours.json")
            ?? throw new InvalidOperationException("tours.json não embutido no programa.");
        using var reader = new StreamReader(stream);
        return TourBook.Parse(reader.ReadToEnd());
    }

    /// <summary>Chave do tour da tela pela instância da página.</summary>
    public static string? KeyFor(object? page)
        => page is null ? null : Keys.GetValueOrDefault(page.GetType());

    /// <summary>Liga o serviço à janela e à área de conteúdo: o overlay cobre o shell e
    /// <paramref name="currentPage"/> diz que página está sendo exibida agora.</summary>
    public void Attach(Window window, TourOverlay overlay, Func<object?> currentPage)
    {
        _window = window;
        _overlay = overlay;
        _currentPage = currentPage;
        overlay.NextRequested += async (_, _) => await MoveAsync(1);
        overlay.PreviousRequested += async (_, _) => await MoveAsync(-1);
        overlay.CloseRequested += (_, _) => Finish();
        _follow.Tick += (_, _) => Follow();
        window.SizeChanged += (_, _) => Follow();
    }

    /// <summary>Quando devolve verdadeiro, o guia não inicia.</summary>
    public Func<bool>? Blocked { get; set; }

    /// <summary>Janela aberta e não minimizada: oferece sozinho o roteiro <c>boasvindas</c> enquanto
    /// não foi visto, senão o da tela ativa se ainda não constar em <see cref="UiPreferences.ToursSeen"/>.
    /// Com a oferta automática desligada, nada é mostrado.</summary>
    public void MaybeAutoStart()
    {
        if (_window is not { IsVisible: true } || _window.WindowState == WindowState.Minimized || IsRunning || (Blocked?.Invoke() ?? false))
            return;
        // The preferences are read once, before the 400 ms delay. The start decision uses this
        // snapshot.
        var prefs = UiPreferences.Load();
        if (!prefs.ToursAuto)
            return; // o operador pediu silêncio
        // ApplicationIdle runs this only after pending input and rendering are done.
        _window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<Task>(async () =>
        {
            await Task.Delay(400); // dá tempo de a janela terminar de abrir
            if (IsRunning || (Blocked?.Invoke() ?? false))
                return;
            if (!prefs.WelcomeSeen)
            {
                await StartAsync("boasvindas");
                return;
            }
            var key = KeyFor(_currentPage?.Invoke());
            if (key is not null && !prefs.ToursSeen.Contains(key))
                await StartAsync(key);
        }));
    }

    /// <summary>Botão <c>Guia desta área</c>: roteiro da tela ativa (ou <c>boasvindas</c> sem roteiro próprio).</summary>
    public Task StartForCurrentAsync() => StartAsync(KeyFor(_currentPage?.Invoke()) ?? "boasvindas");

    public async Task StartAsync(string key)
    {
        if (_overlay is null || !_book.TryGetValue(key, out var definition) || (Blocked?.Invoke() ?? false))
            return;
        // Finish here uses markSeen: true, so switching from one tour to another records the
        // interrupted one as seen.
        if (IsRunning) Finish(); // o botão pede o da área atual mesmo com outro aberto
        _key = key;
        _steps = definition.Passos;
        _index = 0;
        // Reset per tour, so EndTour only undoes actions that ran in this tour, not in an earlier
        // one.
        _actionsRan = false;
        // O tour boasvindas não executa ações na tela que está aberta
        _host = key == "boasvindas" ? null : _currentPage?.Invoke() as ITourHost;
        _follow.Start();
        log.LogInformation("Tour {Key} iniciado", key);
        await ShowAsync();
    }

    /// <summary>Troca de página: encerra o roteiro sem marcá-lo como visto, para voltar a ele mais
    /// tarde. <c>boasvindas</c> não fecha ao navegar.</summary>
    public void PageChanged()
    {
        // boasvindas survives navigation, so it can walk across several pages.
        if (IsRunning && _key != "boasvindas")
            Finish(markSeen: false);
    }

    private async Task MoveAsync(int delta)
    {
        if (!IsRunning)
            return;
        // Previous on the first step is ignored. Next past the last step finishes the tour and
        // marks it seen.
        var next = _index + delta;
        if (next < 0)
            return;
        // An empty step list also lands here on the first Next. ShowAsync would still index step 0
        // at start.
        if (next >= _steps.Count)
            Finish();
        else
        {
            _index = next;
            await ShowAsync();
        }
    }

    // O passo só é anunciado depois das ações e da rolagem: a marca nunca aparece antes do
    // item correspondente estar na área visível. ShowAsync pode reentrar (dois botões seguidos);
    // a versão nova vence e a antiga sai ao perceber que a sua ficou para trás.
    private async Task ShowAsync()
    {
        // Each call takes a new version number. Any await below can let a newer ShowAsync or
        // Finish bump _showVersion, and the stale call then stops before touching the overlay.
        var version = ++_showVersion;
        var step = _steps[_index];
        if (step.Acao is { } action && _host?.CanRunTourActions == true)
        {
            try
            {
                await _host.RunTourActionAsync(action);
                // Set only on success. After one failed action it stays as earlier steps left it,
                // so EndTour still runs if any earlier action succeeded.
                _actionsRan = true;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                log.LogWarning(e, "Tour {Key}: ação {Action} falhou", _key, action);
            }
            // Settles even after a failed action, since the action may have changed the layout
            // partway.
            await Settle();
        }
        if (version != _showVersion || !IsRunning)
            return; // o operador pediu outro passo durante as ações/rolagem
        // Nome ausente na tela: o passo segue sem alvo marcado.
        _element = step.Alvo is { } target ? Tour.Find(_window!, target) : null;
        // When Alvo is missing or the name is not found, no scrolling or settling happens and the
        // step shows with a null rect.
        if (_element is not null)
        {
            // Desliza o shell até a área do passo
            _element.BringIntoView();
            await Settle();
        }
        if (version != _showVersion || !IsRunning)
            return;
        _overlay!.ShowStep(_index, _steps.Count, step.Titulo, step.Texto, TargetRect(), step.Posicao);
    }

    /// <summary>Deixa o layout terminar de mexer antes de ler posições.</summary>
    private async Task Settle()
    {
        // Flushes pending layout, waits 180 ms for animations or scrolling, then flushes again.
        // Each step waits at least that long per settle.
        await _window!.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
        await Task.Delay(180);
        await _window.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
    }

    // Área do alvo em coordenadas do overlay; nula se não há alvo visível.
    private Rect? TargetRect()
    {
        var element = _element;
        // Zero width means the element has not been laid out yet, so its translated point would be
        // meaningless.
        if (element is not { IsVisible: true } || _overlay is null || element.ActualWidth <= 0)
            return null;
        try
        {
            var point = element.TranslatePoint(new Point(0, 0), _overlay);
            return new Rect(point, new Size(element.ActualWidth, element.ActualHeight));
        }
        catch (InvalidOperationException)
        {
            // Alvo sem ancestral comum com o overlay
            return null;
        }
    }

    /// <summary>Recalcula a marca quando a janela ou o layout se mexem.</summary>
    private void Follow()
    {
        if (IsRunning)
            _overlay?.MoveTarget(TargetRect());
    }

    /// <summary>Encerra o roteiro. <c>markSeen</c> (padrão) marca o roteiro como visto; o checkbox
    /// de não oferecer desliga a oferta automática em <see cref="UiPreferences"/> (o guia continua
    /// acessível pelo botão <c>Guia desta área</c>).</summary>
    private void Finish(bool markSeen = true)
    {
        if (!IsRunning)
            return;
        var key = _key;
        // Clearing _key first makes IsRunning false. A reentrant Finish, Follow ticks and
        // MoveAsync then see the tour as over, and the MaybeAutoStart call at the end is not
        // blocked by this tour.
        _key = null;
        _showVersion++; // invalida ShowAsync que ainda esteja no meio (BringIntoView/Settle)
        _follow.Stop();
        _overlay?.Hide();
        _element = null;
        if (_actionsRan)
        {
            try
            {
                _host?.EndTour();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                log.LogWarning(e, "Tour {Key}: falha ao desfazer as ações", key);
            }
        }
        _host = null;
        var noAuto = _overlay?.NoAutoChecked ?? false;
        // Preferences are written only when something changes. Closing after navigation, without
        // the checkbox, leaves them untouched.
        if (markSeen || noAuto)
            UiPreferences.Update(p =>
            {
                if (markSeen)
                {
                    if (key == "boasvindas")
                        p.WelcomeSeen = true;
                    else
                        p.ToursSeen.Add(key!);
                }
                if (noAuto)
                    p.ToursAuto = false;
            });
        log.LogInformation("Tour {Key} encerrado", key);
        // Terminou o boasvindas: oferece o roteiro da tela atual sem exigir o clique no botão do guia.
        if (key == "boasvindas" && markSeen && !noAuto)
            MaybeAutoStart();
    }
}
