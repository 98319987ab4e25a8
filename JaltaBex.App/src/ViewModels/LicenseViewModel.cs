/*
 * Drives the license page: it shows the status read from the license service, lets the user buy or
 * upgrade a plan, import, recover or re-check a license, and follows a pending purchase order.
 * LoadAsync refreshes the status first, then the pending-order banner, then the plan catalog,
 * because the catalog step reads IsLicensed. Every edit to plan, months, upgrade flag, buyer CNPJ
 * or affiliate code clears QuoteOk and restarts a 500 ms timer, so one quote runs after a burst of
 * edits. Pay stays disabled until that server quote succeeds. While an order is pending, a 5 s
 * timer polls it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using JaltaBex.App.Access;
using JaltaBex.App.Licensing;
using JaltaBex.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using JaltaBex.App.Tour;
using JaltaBex.Data;
using Microsoft.Win32;

namespace JaltaBex.App.ViewModels;

public partial class LicenseViewModel : ObservableObject, IPageLoad, IDisposable, ITourHost
{
    /// <summary>
    /// Fixed culture for money text, so "N2" gives Brazilian formatting whatever the machine
    /// culture is: 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly LicenseService _license;
    private readonly InputService _inputs;

    [ObservableProperty] private string _stateText = "";
    [ObservableProperty] private string _stateKind = "idle"; // ok | warn | error | idle
    [ObservableProperty] private string _headline;
    [ObservableProperty] private bool _isLicensed;
    [ObservableProperty] private string _plan = "";
    [ObservableProperty] private string _inputsText = "";
    [ObservableProperty] private string _validity = "";
    [ObservableProperty] private string _company = "";
    [ObservableProperty] private string _cnpj = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _licenseId = "";
    [ObservableProperty] private string _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private string _copyText = "Copiar";
    [ObservableProperty] private string _recoverCnpj = "";
    [ObservableProperty] private string _lastCheck;
    /// <summary>
    /// Raising CanExecuteChanged on these commands greys out Recover, Check and Pay while any
    /// network call holds IsBusy.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(RecoverCommand), nameof(CheckCommand), nameof(PayCommand))]
    [ObservableProperty] private bool _isBusy;

    // Catálogo e compra — preços carregados do catálogo do servidor.
    private PlanCatalog _catalog;
    /// <summary>
    /// Debounce timer. ScheduleQuote restarts it on each edit, and QuoteAsync stops it on its first
    /// tick, so it acts as a one-shot 500 ms after the latest change.
    /// </summary>
    private readonly DispatcherTimer _quoteDelay = new() { Interval = TimeSpan.FromMilliseconds(500) };
    // Verificação automática do pedido pendente.
    private readonly DispatcherTimer _orderPoll = new() { Interval = TimeSpan.FromSeconds(5) };

    public LicenseViewModel(LicenseService license, InputService inputs)
    {
        _license = license;
        _inputs = inputs;
        // Both service handlers post their work to the application dispatcher, so bound properties
        // are only set on the UI thread.
        _license.Changed += OnLicenseChanged;
        _license.OrderUpdated += (_, text) => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            Message = text;
            // Only text with the approval prefix counts as success; every other order update is
            // shown as an error.
            MessageIsError = !text.StartsWith("Pagamento aprovado", StringComparison.Ordinal);
            RefreshPending();
        });
        _quoteDelay.Tick += async (_, _) => await QuoteAsync();
        _orderPoll.Tick += async (_, _) => await CheckOrderAsync();
    }

    public bool CanRunTourActions => true;

    public Task RunTourActionAsync(string action)
    {
        // The ??= keeps the value from before the first tour action. A second action in the same
        // tour does not overwrite it with the forced true.
        _buyBeforeTour ??= BuyExpanded;
        BuyExpanded = true;
        return Task.CompletedTask;
    }

    public void EndTour()
    {
        // Restores the panel only if a tour action saved its state, then clears the saved value so
        // the next tour captures it again.
        if (_buyBeforeTour is { } before)
            BuyExpanded = before;
        _buyBeforeTour = null;
    }
    // Expandida sozinho enquanto não há licença: comprar é o que a pessoa
    // precisa. Depois disso o usuário decide.
    [ObservableProperty] private bool _buyExpanded;
    /// <summary>
    /// Latch for RefreshAsync: BuyExpanded is derived from the license state only on the first
    /// refresh, and the user's own toggling is kept after that.
    /// </summary>
    private bool _buyExpandedSet;
    private bool? _buyBeforeTour;
    public ObservableCollection<PlanOption> Plans { get; } = [];
    public ObservableCollection<int> MonthOptions { get; } = [];
    [ObservableProperty] private string _plansError;
    [ObservableProperty] private PlanOption _selectedPlan;
    [ObservableProperty] private int _selectedMonths;
    [ObservableProperty] private bool _isUpgrade;
    [ObservableProperty] private bool _canUpgrade;
    [ObservableProperty] private string _buyerCompany = "";
    [ObservableProperty] private string _buyerCnpj = "";
    [ObservableProperty] private string _buyerEmail = "";
    [ObservableProperty] private string _buyerWhatsapp = "";
    [ObservableProperty] private string _affiliateCode = "";
    /// <summary>
    /// A code made only of whitespace counts as no code, and Order sends the same trimmed value or
    /// null.
    /// </summary>
    public bool HasAffiliateCode => AffiliateCode.Trim().Length > 0;
    [ObservableProperty] private string _affiliateText;
    [ObservableProperty] private bool _affiliateIsError;
    [ObservableProperty] private string _quoteText;
    [ObservableProperty] private string _quoteDetail;
    [ObservableProperty] private string _pendingText;
    [ObservableProperty] private string _pendingStatus;
    /// <summary>
    /// Computed from service state rather than stored, so RefreshPending raises its change
    /// notification by hand.
    /// </summary>
    public bool HasPending => _license.PendingOrder is not null;
    [NotifyCanExecuteChangedFor(nameof(PayCommand))]
    [ObservableProperty] private bool _quoteOk;

    [RelayCommand]
    private void SelectPlan(PlanOption plan) => SelectedPlan = plan;

    partial void OnSelectedPlanChanged(PlanOption value)
    {
        // Keeps each card's IsSelected in step with the selection; a null selection clears them
        // all.
        foreach (var p in Plans) p.IsSelected = p == value;
        // Upgrade is offered only to a paid, non-trial license picking another plan with more
        // inputs. Example: current limit 4, option with 8 gives true; option with 2 gives false,
        // and IsUpgrade is then forced off.
        CanUpgrade = IsLicensed && value is not null
            && _license.Status.License is { IsTrial: false } cur && value.Info.Id != cur.Plano
            && value.Info.Entradas > cur.MaxEntradas;
        if (!CanUpgrade) IsUpgrade = false;
        ScheduleQuote();
    }

    partial void OnSelectedMonthsChanged(int value) => ScheduleQuote();
    partial void OnIsUpgradeChanged(bool value) => ScheduleQuote();
    partial void OnBuyerCnpjChanged(string value) => ScheduleQuote();
    partial void OnAffiliateCodeChanged(string value)
    {
        OnPropertyChanged(nameof(HasAffiliateCode));
        // Drops the previous verdict so a stale "valid" or "not found" never sticks; QuoteAsync
        // checks the code again.
        AffiliateText = null; // cada alteração reconfere
        ScheduleQuote();
    }

    /// <summary>
    /// On a LicenseException it shows the error and returns, leaving Plans and MonthOptions as they
    /// were.
    /// </summary>
    private async Task LoadPlansAsync()
    {
        try
        {
            _catalog = await _license.LoadPlansAsync();
            PlansError = null;
        }
        catch (LicenseException ex)
        {
            PlansError = ex.Message;
            return;
        }
        var current = _license.Status.License?.Plano;
        Plans.Clear();
        foreach (var info in _catalog.Planos)
            Plans.Add(new PlanOption(info, IsLicensed && info.Id == current));
        MonthOptions.Clear();
        foreach (var m in _catalog.AllowedMonths) MonthOptions.Add(m);
        // Keeps the chosen duration if it is still allowed, otherwise takes the first allowed one,
        // or 0 when the catalog lists none. A 0 sends QuoteAsync to its placeholder branch.
        SelectedMonths = MonthOptions.Contains(SelectedMonths) ? SelectedMonths : MonthOptions.FirstOrDefault();
        // The current plan comes first so a renewal starts preselected. Setting it fires
        // OnSelectedPlanChanged, which schedules a quote.
        SelectedPlan = Plans.FirstOrDefault(p => p.IsCurrent) ?? Plans.FirstOrDefault();

        // Pré-preenche o empresa da licença ativa: renovar é o caso mais comum
        // e não deve exigir redigitar o CNPJ a cada compra.
        if (_license.Status.License is { IsTrial: false } lic && BuyerCnpj.Length == 0)
        {
            (BuyerCompany, BuyerCnpj, BuyerEmail) = (lic.Empresa, lic.Cnpj, lic.Email);
        }
    }

    private void ScheduleQuote()
    {
        // Sem cotação válida o Comprar fica desligado: a tela nunca oferece um
        // botão com o preço errado.
        QuoteOk = false;
        // Stop before Start restarts the countdown, so the tick lands 500 ms after the newest
        // change, not after the first one.
        _quoteDelay.Stop();
        _quoteDelay.Start();
    }

    private async Task QuoteAsync()
    {
        _quoteDelay.Stop();
        // With no catalog (load failed) or no plan there is nothing to price, and QuoteOk stays
        // false.
        if (_catalog is null || SelectedPlan is not { } plan) return;
        // Gives a local estimate from the catalog at once; a successful server quote below
        // replaces it. A zero discount omits the discount suffix.
        if (!IsUpgrade && SelectedMonths > 0)
        {
            var discount = _catalog.DiscountFor(SelectedMonths);
            QuoteText = "R$ " + _catalog.Price(plan.Info, SelectedMonths).ToString("N2", PtBr);
            QuoteDetail = $"{plan.Name} · {SelectedMonths} meses"
                          + (discount > 0 ? $" · {discount:0.#}% de desconto" : "");
        }
        else
        {
            QuoteText = "…";
            QuoteDetail = "Upgrade: paga só a diferença até a validade atual.";
        }
        // An unknown affiliate code stops here before any server quote, so Pay stays disabled. A
        // network failure only flags the code and lets the quote continue.
        if (HasAffiliateCode)
        {
            try
            {
                var rep = await _license.AffiliateNameAsync(AffiliateCode);
                if (rep is not null)
                {
                    AffiliateText = "Representante: " + rep;
                    AffiliateIsError = false;
                }
                else
                {
                    AffiliateText =
                        "Código não encontrado ou inativo. Confira com o seu representante ou deixe em branco.";
                    AffiliateIsError = true;
                }

                if (rep is null)
                {
                    QuoteDetail = "Corrija ou apague o código do afiliado.";
                    return;
                }
            }
            catch (Exception ex) when (ex is LicenseException or HttpRequestException
                                           or TaskCanceledException or System.Text.Json.JsonException)
            {
                // A cotação segue sem a conferência do código.
                AffiliateText = "Não foi possível conferir o código agora (sem conexão).";
                AffiliateIsError = true;
            }
        }

        // When Clean yields null, no server quote is made, the local estimate stays on screen and
        // QuoteOk stays false.
        var cnpj = JaltaBex.Core.Licensing.Cnpj.Clean(BuyerCnpj);
        if (cnpj is null)
        {
            QuoteDetail += " · informe o CNPJ para confirmar o valor";
            return;
        }
        try
        {
            // The only place where QuoteOk becomes true. Any later edit resets it through
            // ScheduleQuote.
            var q = await _license.QuoteAsync(Order(cnpj));
            QuoteText = "R$ " + q.Valor.ToString("N2", PtBr);
            // Strips a fixed prefix from the server's description. The affiliate note appears only
            // when the discount is positive and an affiliate is named.
            QuoteDetail = q.Descricao.Replace("Auditor de Mídia · ", "")
                          + (q.DescontoAfiliado > 0 && q.Afiliado != null
                              ? $" · inclui {q.DescontoAfiliado:0.#}% do afiliado"
                              : "");
            QuoteOk = true;
        }
        catch (LicenseException ex)
        {
            // Diz o porquê em vez de mostrar preço errado. Comprar segue desligado.
            QuoteDetail = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or System.Text.Json.JsonException)
        {
            // Sem internet a cotação fica indisponível, mas o preço do plano já
            // está na tela.
            QuoteDetail = "Sem conexão com o servidor de licenças: o valor será confirmado no pagamento.";
        }
    }

    /// <summary>
    /// An upgrade sends 0 months, an empty affiliate code is sent as null, and text fields are
    /// trimmed. SelectedPlan must be set, which holds on both paths: QuoteAsync returns earlier
    /// without a plan, and Pay needs a successful quote.
    /// </summary>
    private LicenseService.OrderInput Order(string cnpj) =>
        new(cnpj, BuyerCompany.Trim(), BuyerEmail.Trim(), SelectedPlan.Info.Id,
            IsUpgrade ? 0 : SelectedMonths, IsUpgrade,
            HasAffiliateCode ? AffiliateCode.Trim() : null,
            BuyerWhatsapp.Trim());

    /// <summary>
    /// Pay requires a fresh successful quote and no network call already running.
    /// </summary>
    private bool CanPay() => QuoteOk && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanPay))]
    private async Task PayAsync()
    {
        // Returns without doing anything when AccessUi.Allow refuses the permission.
        if (!AccessUi.Allow("licenca.gerenciar", "Comprar licença")) return;
        var cnpj = JaltaBex.Core.Licensing.Cnpj.Clean(BuyerCnpj);
        if (cnpj is null)
        {
            Message = "CNPJ inválido.";
            MessageIsError = true;
            return;
        }
        if (BuyerCompany.Trim().Length == 0)
        {
            Message = "Informe o nome da empresa.";
            MessageIsError = true;
            return;
        }
        if (!BuyerEmail.Contains('@'))
        {
            Message = "Informe um e-mail válido.";
            MessageIsError = true;
            return;
        }
        // WhatsApp is optional. Only ASCII digits are kept, and 10 to 13 of them are accepted.
        // Example: "(11) 98765-4321" gives 11 digits and passes; "12345" gives 5 and is rejected.
        var whatsapp = new string(BuyerWhatsapp.Where(char.IsAsciiDigit).ToArray());
        if (whatsapp.Length > 0 && (whatsapp.Length < 10 || whatsapp.Length > 13))
        {
            Message = "WhatsApp inválido: informe DDD e número.";
            MessageIsError = true;
            return;
        }
        // Also blocks when the code could not be checked for lack of connection, since that path
        // sets AffiliateIsError as well.
        if (HasAffiliateCode && AffiliateIsError)
        {
            Message = "Corrija ou apague o código do afiliado.";
            MessageIsError = true;
            return;
        }

        // Disables Pay, Check and Recover until the finally block clears it.
        IsBusy = true;
        try
        {
            LicenseService.PendingOrderInfo order;
            try
            {
                order = await _license.CreateOrderAsync(Order(cnpj));
                // Opens the payment link in the default browser through shell execute.
                OpenLink(order.Link);
                var gerado = $"Pedido {order.Pedido} criado. Conclua o pagamento no navegador: a licença é ativada sozinha quando o Mercado Pago aprovar.";
                Message = gerado;
                MessageIsError = false;
                // Shows the banner and starts the 5 s order poll.
                RefreshPending();
            }
            catch (LicenseException ex)
            {
                var erro = ex.Message;
                Message = erro;
                MessageIsError = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                           or System.Text.Json.JsonException)
            {
                Message = "Não foi possível falar com o servidor de licenças. Confira a internet e tente de novo.";
                MessageIsError = true;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenPayment()
    {
        // Reopens the payment page of the order being followed, if there is one.
        if (_license.PendingOrder is { } p) OpenLink(p.Link);
    }

    [RelayCommand]
    private async Task CheckOrderAsync()
    {
        // Runs on the button and on each poll tick. A null result keeps the previous status text.
        var estado = await _license.CheckOrderAsync();
        if (estado is not null) PendingStatus = estado;
        // Se a licença chegou ou o pedido caiu, o banner some.
        RefreshPending();
    }

    [RelayCommand]
    private void ForgetOrder()
    {
        // No is the default button, and any answer other than Yes cancels.
        if (System.Windows.MessageBox.Show(
                "Deixar de acompanhar este pedido?\n\n" +
                "Se você já pagou, a licença chega mesmo assim pelo \"Verificar de novo\".",
                "Pedido", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes) return;
        _license.ForgetPendingOrder();
        RefreshPending();
    }

    private void RefreshPending()
    {
        // HasPending has no backing field, so its binding is notified by hand on every refresh.
        OnPropertyChanged(nameof(HasPending));
        if (_license.PendingOrder is { } p)
        {
            PendingText = $"Pedido {p.Pedido} · {p.Descricao.Replace("Auditor de Mídia · ", "")} · R$ {p.Valor.ToString("N2", PtBr)} · criado em {p.CriadoEm:dd/MM HH:mm}";
            // The ??= keeps the status text set by CheckOrderAsync instead of resetting it on each
            // refresh.
            PendingStatus ??= "Aguardando o pagamento no Mercado Pago.";
            _orderPoll.Start();
        }
        else
        {
            // Clearing the status here lets the next order start with the default text.
            PendingText = PendingStatus = null;
            _orderPoll.Stop();
        }
    }

    private static void OpenLink(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public string MachineCode => _license.Machine.Code;
    /// <summary>
    /// The wording depends on whether the machine id has a weak source, one without a serial
    /// number.
    /// </summary>
    public string MachineDetail => _license.Machine.IsWeak
        ? $"Identificado pelo {_license.Machine.Source}: este computador não informa número de série. Fale com o suporte se trocar de máquina."
        : $"Identificado pelo {_license.Machine.Source}. HD, SSD e placa de rede não entram: trocá-los não afeta a licença.";

    /// <summary>
    /// The status refresh comes first, because LoadPlansAsync uses IsLicensed and the active
    /// license for IsCurrent, CanUpgrade and prefilling the buyer.
    /// </summary>
    public async Task LoadAsync()
    {
        await RefreshAsync();
        RefreshPending();
        await LoadPlansAsync();
    }

    private void OnLicenseChanged(object sender, EventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(() => RefreshAsync());

    private async Task RefreshAsync()
    {
        var s = _license.Status;
        var inputs = await _inputs.GetAllAsync();
        // Counts enabled and disabled inputs for the summary line.
        var active = inputs.Count(i => i.IsActive);
        var disabled = inputs.Count - active;

        IsLicensed = s.IsLicensed;
        if (!_buyExpandedSet)
        {
            // On the first refresh the buy panel opens for every state except Valid.
            BuyExpanded = s.State is not LicenseState.Valid;
            _buyExpandedSet = true; // depois disso o usuário decide
        }
        Headline = s.Headline;
        var trial = s.License?.IsTrial ?? false;
        (StateText, StateKind) = s.State switch
        {
            LicenseState.Valid => ("Licenciado", "ok"),
            LicenseState.Expiring => trial
                ? ("Avaliação gratuita", s.IsCritical ? "error" : "warn")
                : ("Vence em breve", s.IsCritical ? "error" : "warn"),
            LicenseState.Grace => ("Vencida · carência", "error"),
            LicenseState.Expired => trial ? ("Avaliação encerrada", "error") : ("Vencida", "error"),
            LicenseState.Invalid => ("Licença inválida", "error"),
            LicenseState.ClockBack => ("Data incorreta", "error"),
            LicenseState.NotYet => ("Ainda não começou", "warn"),
            _ => ("Demonstração", "warn"),
        };
        // For an unlicensed Invalid state, the specific problem replaces the generic headline.
        if (!s.IsLicensed && s.State == LicenseState.Invalid)
            Headline = s.Problem;

        var lic = s.License;
        // With no license the demo label shows; a license without a plan name shows blank.
        Plan = lic is null ? "Demonstração" : lic.PlanoNome ?? "";
        // Example: 3 active, 1 disabled, limit 2, unlicensed gives "3 habilitada(s) (1
        // desabilitada(s)) · até 2 gravando ao mesmo tempo · 30 min por gravação".
        InputsText = $"{active} habilitada(s)" + (disabled > 0 ? $" ({disabled} desabilitada(s))" : "")
                     + $" · até {s.MaxInputs} gravando ao mesmo tempo"
                     + (s.IsLicensed ? "" : " · 30 min por gravação");
        Validity = lic is null
            ? "—"
            : s.State switch
            {
                LicenseState.Valid or LicenseState.Expiring
                    => $"{lic.Inicio:dd/MM/yyyy} a {lic.Validade:dd/MM/yyyy} · "
                       + (s.DaysLeft == 0 ? "vence hoje" : $"{s.DaysLeft} dia(s) restante(s)"),
                LicenseState.Grace => $"Venceu em {lic.Validade:dd/MM/yyyy} · grava até {s.GraceEnd:dd/MM/yyyy}",
                _ => $"{lic.Inicio:dd/MM/yyyy} a {lic.Validade:dd/MM/yyyy}",
            };
        Company = lic?.Empresa ?? "—";
        Cnpj = lic?.Cnpj ?? "—";
        Email = lic?.Email ?? "—";
        LicenseId = lic?.LicencaId ?? "—";
        // The last check is stored in UTC and converted for display; the next check time is
        // already local.
        LastCheck = (_license.LastOnlineCheckUtc is { } at
                        ? $"Última verificação no servidor: {at.ToLocalTime():dd/MM/yyyy HH:mm}"
                        : "Ainda não verificada no servidor")
                    + $" · próxima automática: {_license.NextOnlineCheckLocal:dd/MM HH:mm} (a cada 12 h)";
    }

    [RelayCommand]
    private async Task CopyCodeAsync()
    {
        try
        {
            // Clipboard.SetText can throw ExternalException when another process holds the
            // clipboard. In both cases the label reverts after 2 s.
            Clipboard.SetText(MachineCode);
            CopyText = "Copiado ✓";
            await Task.Delay(2000);
        }
        catch (ExternalException)
        {
            CopyText = "Não copiou";
            await Task.Delay(2000);
        }
        CopyText = "Copiar";
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!AccessUi.Allow("licenca.gerenciar", "Instalar arquivo de licença")) return;
        var dialog = new OpenFileDialog
        {
            Title = "Instalar arquivo de licença",
            Filter = "Licença do Auditor de Mídia (*.lic)|*.lic|Todos os arquivos (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Import runs synchronously. Whether it succeeds or fails, the status is refreshed
            // afterwards.
            var data = _license.Import(dialog.FileName);
            Message = $"Licença instalada: {data.PlanoNome}, {data.MaxEntradas} entrada(s), " +
                      $"válida até {data.Validade:dd/MM/yyyy}.";
            MessageIsError = false;
        }
        catch (LicenseException ex)
        {
            Message = ex.Message;
            MessageIsError = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = "Não foi possível instalar a licença: " + ex.Message;
            MessageIsError = true;
        }
        await RefreshAsync();
    }

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task CheckAsync()
    {
        IsBusy = true;
        try
        {
            _license.Refresh();
            var resultado = await _license.CheckOnlineAsync();
            Message = resultado;
            // The error is judged from the text alone: a "Não foi possível" prefix or the word
            // "revogada" marks it red.
            MessageIsError = resultado.StartsWith("Não foi possível", StringComparison.Ordinal) || resultado.Contains("revogada");
        }
        finally
        {
            IsBusy = false;
        }
        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task RecoverAsync()
    {
        if (!AccessUi.Allow("licenca.gerenciar", "Recuperar licença")) return;
        // Keeps only digits, so formatted input with dots, slash and dash is accepted when exactly
        // 14 digits remain.
        var cnpj = new string(RecoverCnpj.Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14)
        {
            Message = "Informe o CNPJ da empresa (14 dígitos).";
            MessageIsError = true;
            return;
        }
        IsBusy = true;
        try
        {
            LicenseData data;
            try
            {
                data = await _license.RecoverAsync(cnpj);
                Message = $"Licença recuperada: {data.PlanoNome}, {data.MaxEntradas} entrada(s), " +
                          $"válida até {data.Validade:dd/MM/yyyy}.";
                MessageIsError = false;
            }
            catch (LicenseException ex)
            {
                Message = ex.Message;
                MessageIsError = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                           or FormatException or System.Text.Json.JsonException
                                           or IOException)
            {
                Message = "Não foi possível falar com o servidor de licenças. Confira a internet e tente de novo.";
                MessageIsError = true;
            }
        }
        finally
        {
            IsBusy = false;
        }
        // Refreshes even after a failure, so the page matches whatever the service now holds.
        await RefreshAsync();
    }

    [RelayCommand]
    private static void OpenSite() =>
        Process.Start(new ProcessStartInfo("https://calrevik.com.br") { UseShellExecute = true });

    /// <summary>
    /// Detaches only the Changed handler added in the constructor.
    /// </summary>
    public void Dispose() => _license.Changed -= OnLicenseChanged;
}
