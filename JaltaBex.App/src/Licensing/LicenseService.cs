using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Timer = System.Threading.Timer;

namespace JaltaBex.App.Licensing;

/// <summary>Fonte única da licença na UI: lê do disco, avalia com o relógio e avisa quem está na tela.</summary>
public sealed class LicenseService : IRecordingPolicy, IDisposable
{
    private const string RegistryKey = "Software\\Calrevik Digital\\Auditor de Midia";
    private const string ClockValue = "LicencaReferencia";
    private const string LastCheckValue = "LicencaUltimaVerificacao";
    private const string RevokedValue = "LicencaRetirada";
    private const string RevokedMessage = "A licença deste computador foi transferida para outro computador ou revogada pela Calrevik Digital. O programa voltou ao modo demonstração.";
    private const int ClockTolerance = 2;

    public const string ServerUrl = "https://licencas.example/licenca/api/";
    public const string PlansUrl = "https://licencas.example/planos/jaltabex.json";

    /// <summary>
    /// Intervalo mínimo entre conferências automáticas com o servidor. A conferência pode mandar a
    /// licença <i>de volta</i> (trocou de plano, renovou) ou retirá-la, sem a pessoa precisar colar arquivo.
    /// </summary>
    public static readonly TimeSpan OnlineInterval = TimeSpan.FromHours(12);

    /// <summary>Depois de uma tentativa, a conferência automática espera ao menos isso antes da próxima. Relógio de parede, não ciclo do timer: cobre tentativa iniciada pela UI também.</summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);

    // Teto de 20 s por chamada: o padrão do HttpClient é 100 s. Quem chama pode esperar menos
    // com o próprio cancelamento.
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServerUrl),
        Timeout = TimeSpan.FromSeconds(20)
    };

    public string? RegistrationProblem { get; private set; }

    /// <summary>
    /// Failure to read the machine key returns null. Requests then go without it and are not
    /// aborted.
    /// </summary>
    private string? RegistrationPublicKey()
    {
        try
        {
            return RegistrationKey.Default.PublicKey;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Sem a chave o pedido segue sem ela; o problema aparece no log, não num pop-up.
            _log.LogWarning(ex, "Chave de registro do PC indisponível");
            return null;
        }
    }

    /// <summary>
    /// Any other state, including null, leaves RegistrationProblem as it was.
    /// </summary>
    private void NoteRegistration(string? state)
    {
        if (state == "nova")
        {
            RegistrationProblem = null;
            _log.LogInformation("Chave do PC registrada no servidor: o registro do dia passa a ir assinado");
        }
        else if (state == "ok")
        {
            RegistrationProblem = null;
        }
        else if (state == "outra")
        {
            // Stays set until a later reply says "nova" or "ok".
            RegistrationProblem =
                "O servidor tem outra chave registrada para este computador (Windows reinstalado?): " +
                "os dias gravados não são registrados até o suporte da Calrevik Digital liberar a chave antiga.";
            _log.LogError("Chave do PC: o servidor tem outra registrada; o registro do dia será recusado até o suporte liberar");
        }
    }

    /// <summary>Busca no servidor, pelo CNPJ, a licença deste computador e a instala.</summary>
    public async Task<LicenseData> RecoverAsync(string cnpj, CancellationToken ct = default)
    {
        // PostAsync never returns null. It either throws or returns a reply, so r can be used
        // directly.
        ServerReply? r = await PostAsync(
            "recuperar",
            new { maquina = Machine.Code, cnpj, registrationKey = RegistrationPublicKey() },
            ct);
        NoteRegistration(r.Registro);
        if (r.Arquivo is null)
        {
            throw new LicenseException(r.Erro ?? "O servidor não devolveu a licença.");
        }
        // Convert.FromBase64String throws FormatException on a malformed file. Here that exception
        // reaches the caller, while CheckOnlineAsync catches it.
        return Install(Convert.FromBase64String(r.Arquivo), "recuperada do servidor");
    }

    /// <summary>Confere a licença deste computador no servidor: instala a que vier, retira a revogada. Devolve a mensagem para a tela.</summary>
    public async Task<string> CheckOnlineAsync(CancellationToken ct = default)
    {
        // Serializes the timer check, the startup recovery and any check started from the UI, so
        // two replies cannot both install or delete the file at the same time.
        await _onlineGate.WaitAsync(ct);
        try
        {
            // The attempt time is stamped before the call, so a failure or timeout still holds off
            // the automatic check for RetryAfterFailure.
            _lastAttemptUtc = DateTime.UtcNow;
            ServerReply r = await PostAsync(
                "verificar",
                new { maquina = Machine.Code, licenca = _license?.LicencaId, registrationKey = RegistrationPublicKey() },
                ct);
            // Saved only after a reply is parsed. A network error leaves the 12 h floor unchanged,
            // so the next due check retries once the 30 min wait has passed.
            SaveLastCheck(DateTime.UtcNow);
            NoteRegistration(r.Registro);
            switch (r.Situacao)
            {
                case "nova" when r.Arquivo is not null:
                {
                    LicenseData data = Install(Convert.FromBase64String(r.Arquivo), "servidor");
                    return $"Licença atualizada pelo servidor: {data.PlanoNome}, {data.MaxEntradas} entrada(s), até {data.Validade:dd/MM/yyyy}.";
                }
                // Revocation only acts when a file exists. A machine already in demo does not
                // raise Revoked again on every check.
                case "revogada" when File.Exists(FilePath):
                {
                    // The file is deleted before the flag is set and Load runs. Load then finds no
                    // file and takes RevokedMessage as the problem to show.
                    File.Delete(FilePath);
                    SetRevokedFlag(true);
                    _log.LogWarning("Licença {Id} transferida ou revogada no servidor: modo demonstração", _license?.LicencaId);
                    Load();
                    Evaluate(notify: true, force: true);
                    Revoked?.Invoke(this, RevokedMessage);
                    return RevokedMessage;
                }
                case "ok":
                    return "Licença conferida no servidor: está em dia.";
                default:
                    return "O servidor não tem licença para este computador.";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or LicenseException or FormatException or JsonException or IOException)
        {
            _log.LogInformation("Verificação da licença no servidor não foi possível: {Reason}", ex.Message);
            // Only LicenseException text comes from the server or the license check. Other
            // exception messages are logged and not shown.
            return "Não foi possível falar com o servidor de licenças agora: " + (ex is LicenseException ? ex.Message : "sem conexão.");
        }
        finally
        {
            _onlineGate.Release();
        }
    }

    /// <summary>Há arquivo de licença, mas ele foi recusado ao abrir.</summary>
    public bool LicenseRejected => _license is null && _problem is not null && File.Exists(FilePath);

    /// <summary>Na partida, com a licença recusada, tenta buscar no servidor a licença deste computador dentro do tempo dado.</summary>
    public async Task RecoverRejectedLicenseAsync(TimeSpan timeout)
    {
        if (!LicenseRejected)
        {
            return;
        }
        _log.LogWarning("Licença recusada ao abrir ({Reason}): buscando a licença deste computador no servidor", _problem);
        using CancellationTokenSource cts = new(timeout);
        try
        {
            string result = await CheckOnlineAsync(cts.Token);
            _log.LogInformation("Licença na partida: {Result}", result);
        }
        catch (OperationCanceledException)
        {
            _log.LogInformation("Licença na partida: o servidor não respondeu em {Seconds} s; segue em demonstração até a próxima verificação", (int)timeout.TotalSeconds);
        }
    }

    private async Task CheckIfDueAsync()
    {
        DateTime now = DateTime.UtcNow;
        // Two separate floors apply. The 12 h floor counts from the last successful reply, and the
        // 30 min floor counts from the last attempt, whatever its result.
        if (LastOnlineCheckUtc is { } last && now - last < OnlineInterval)
        {
            return;
        }
        if (now - _lastAttemptUtc < RetryAfterFailure)
        {
            return;
        }
        await CheckOnlineAsync();
    }

    private bool RevokedFlag()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // Only the presence of the value matters. The timestamp stored by SetRevokedFlag is
            // never read back.
            return key?.GetValue(RevokedValue) is not null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // An unreadable key counts as "not revoked", so the screen shows plain demo and not
            // the revocation notice.
            return false;
        }
    }

    private void SetRevokedFlag(bool revoked)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
            if (revoked)
            {
                key.SetValue(RevokedValue, DateTime.UtcNow.ToString("O"));
            }
            else
            {
                key.DeleteValue(RevokedValue, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _log.LogWarning(ex, "Não foi possível guardar o aviso de licença retirada");
        }
    }

    /// <summary>UTC em ISO roundtrip: sem o marcador de fuso, a data volta como <i>Local</i> e a espera do piso de 12 h passada soma o fuso a cada partida.</summary>
    private DateTime? ReadLastCheck()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            // RoundtripKind keeps the UTC marker written by SaveLastCheck. ToUniversalTime then
            // changes nothing for that value and only converts a value stored without the marker.
            return DateTime.TryParse(key?.GetValue(LastCheckValue) as string, null, DateTimeStyles.RoundtripKind, out DateTime value)
                ? value.ToUniversalTime() : null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    private void SaveLastCheck(DateTime utc)
    {
        LastOnlineCheckUtc = utc;
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
            key.SetValue(LastCheckValue, utc.ToString("O"));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _log.LogWarning(ex, "Não foi possível guardar a data da verificação da licença");
        }
    }

    private static async Task<ServerReply> PostAsync(string route, object body, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync(route, body, ct);
        // An empty body becomes an all-null reply. A successful status with no body then falls
        // through to the "no license" message in CheckOnlineAsync.
        ServerReply reply = await response.Content.ReadFromJsonAsync<ServerReply>(ct) ?? new ServerReply(null, null, null, null);
        // An error status that still carries a license file is treated as a reply and not as a
        // failure, so the file is installed anyway.
        if (!response.IsSuccessStatusCode && reply.Arquivo is null)
        {
            throw new LicenseException(reply.Erro ?? $"O servidor de licenças respondeu {(int)response.StatusCode}.");
        }
        return reply;
    }

    private readonly ILogger _log;
    private readonly Timer _timer;
    private readonly Timer _online;
    private readonly Timer _orders;
    private LicenseData? _license;
    private string? _problem;
    private int _trialRequesting;
    private volatile bool _trialWanted;
    private volatile string? _trialRefused;
    private readonly SemaphoreSlim _onlineGate = new(1, 1);
    private DateTime _lastAttemptUtc = DateTime.MinValue;

    public LicenseService(ILogger<LicenseService> log)
    {
        _log = log;
        Machine = MachineIdentity.From(MachineReader.Read(
            (wmiClass, ex) => log.LogWarning(ex, "WMI: não foi possível ler {Class}", wmiClass)));
        // A placeholder so that Evaluate has a previous Status to compare against. It is replaced
        // before the constructor ends.
        Status = new LicenseStatus(LicenseState.Demo, null, 0, null);

        Load();
        // notify is false because no handler can be subscribed yet during construction.
        Evaluate(notify: false);
        _log.LogInformation("Máquina {Code} (por {Source}{Weak}) · licença: {State}{Detail}",
            Machine.Code, Machine.Source, Machine.IsWeak ? ", identificação fraca" : "",
            Status.State, _license is { } d ? $" · {d.Empresa} · {d.PlanoNome} ({d.MaxEntradas}) até {d.Validade:dd/MM/yyyy}" : _problem is { } p ? $" · {p}" : "");

        // Roda sozinho a cada hora: vira de dia, vira de ano, passa de 30 dias.
        _timer = new Timer(_ => Evaluate(notify: true),
            null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));

        // Confere na Calrevik a cada 12 h (piso). Primeira conferência já na partida: roda em
        // 1 min, depois a cada 15 — a espera de verdade, sem chamada, é do piso de 12 h.
        LastOnlineCheckUtc = ReadLastCheck();
        // Fire-and-forget. Both methods catch their own network errors, and the gate and
        // _trialRequesting stop a tick from overlapping one that is still running.
        _online = new Timer(
            _ => { _ = CheckIfDueAsync(); _ = RequestTrialAsync(); },
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(15));

        // Pedido comprado com a tela fechada é buscado aqui: a licença entra sozinha.
        PendingOrder = LoadPendingOrder();
        _orders = new Timer(
            _ => { if (PendingOrder is not null) _ = CheckOrderAsync(); },
            null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Gravação em demonstração sem licença: pede ao servidor a <i>avaliação</i> deste computador.
    /// Silencioso e uma vez só por máquina: recusou uma vez, para. Sem internet, falha em
    /// silêncio e tenta de novo em 15 min.
    /// </summary>
    public void DemoRecordingStarted()
    {
        // A rejected or revoked license (_problem set) does not request a trial. The trial is only
        // requested for a machine with no license trouble at all.
        if (Status.State != LicenseState.Demo || _license is not null || _problem is not null)
        {
            return;
        }
        _trialWanted = true;
        _ = RequestTrialAsync();
    }

    public event EventHandler<string>? TrialStarted;

    private async Task RequestTrialAsync()
    {
        // Interlocked.Exchange makes this a one-at-a-time guard. A second caller that arrives
        // while a request is in flight returns at once and does not queue.
        if (!_trialWanted || _trialRefused is not null || Interlocked.Exchange(ref _trialRequesting, 1) != 0)
        {
            return;
        }
        try
        {
            // Rechecked inside the guard because a license may have been installed between
            // DemoRecordingStarted and this run.
            if (Status.State != LicenseState.Demo || _license is not null)
            {
                _trialWanted = false;
                return;
            }
            using HttpResponseMessage response = await Http.PostAsJsonAsync("avaliacao",
                new { maquina = Machine.Code, registrationKey = RegistrationPublicKey() });
            TrialReply? r = await response.Content.ReadFromJsonAsync<TrialReply>();
            NoteRegistration(r?.Registro);
            if (r?.Arquivo is not null)
            {
                _trialWanted = false;
                // A trial the server says has already ended is still installed, so Status reflects
                // the ended trial. TrialStarted is raised only for a new one.
                bool expirada = r.Situacao == "encerrada";
                LicenseData data = Install(Convert.FromBase64String(r.Arquivo),
                    expirada ? "avaliação já usada neste computador" : "avaliação");
                if (!expirada)
                {
                    TrialStarted?.Invoke(this, $"Avaliação gratuita liberada: {data.MaxEntradas} entradas, sem " +
                        $"limite de tempo por gravação, até {data.Validade:dd/MM/yyyy}. Para continuar depois " +
                        "disso, licencie na tela Licença.");
                }
            }
            else if (r?.Situacao == "recusada")
            {
                // Once refused, the value stays set for the life of the process, so later ticks
                // stop asking. It is not persisted, so a restart asks again.
                _trialRefused = r.Erro ?? "recusada";
                _trialWanted = false;
                _log.LogInformation("Avaliação gratuita recusada pelo servidor: {Reason}", _trialRefused);
            }
            else
            {
                // Neither a file nor a refusal: _trialWanted stays true, so the next 15 min tick
                // tries again.
                _log.LogInformation("Avaliação gratuita não liberada agora ({Reason}); nova tentativa em 15 min",
                    r?.Erro ?? $"servidor respondeu {(int)response.StatusCode}");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or LicenseException or FormatException or IOException)
        {
            _log.LogInformation("Avaliação gratuita: sem conexão com o servidor ({Reason}); segue na demonstração e tenta em 15 min", ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _trialRequesting, 0);
        }
    }

    /// <summary>Última conferência com o servidor, UTC; null = nunca conferiu.</summary>
    public DateTime? LastOnlineCheckUtc { get; private set; }

    /// <summary>Quando vence o piso da próxima conferência, no horário local; agora, se nunca conferiu.</summary>
    public DateTime NextOnlineCheckLocal => (LastOnlineCheckUtc + OnlineInterval ?? DateTime.UtcNow).ToLocalTime();

    /// <summary>Esta máquina, com o como da identificação (serial da placa-mãe, BIOS sem serial...) — a tela mostra.</summary>
    public MachineIdentity Machine { get; }

    public LicenseStatus Status { get; private set; }

    public string FilePath => Path.Combine(DataPaths.AppDataFolder, "licenca.lic");

    public event EventHandler? Changed;
    public event EventHandler<string>? Revoked;

    /// <summary>Quantas entradas o plano licenciado suporta.</summary>
    public int MaxInputs => Status.MaxInputs;

    public bool AutoStart => Status.AutoStart;

    /// <summary>Teto de duração por sessão de gravação: 30 min em demo (Demo/Expirada/Inválida), null quando licenciado.</summary>
    public TimeSpan? SessionLimit => Status.SessionLimit;

    /// <summary>Texto mostrado quando o start de uma entrada é recusado pelo limite do plano.</summary>
    public string LimitMessage => Status.IsLicensed
        ? $"Seu plano ({Status.License!.PlanoNome}) permite {Status.MaxInputs} entrada(s). Para mais, troque de plano na tela Licença."
        : "No modo demonstração só 1 entrada grava, por 30 minutos de cada vez. Para gravar mais, licencie o programa na tela Licença.";

    // ---- Comprar/renovar/upgrade direto pelo programa ---------------------------

    private string PendingFile => Path.Combine(DataPaths.AppDataFolder, "pedido-pendente.json");
    private string PlansCacheFile => Path.Combine(DataPaths.AppDataFolder, "planos-cache.json");

    /// <summary>Pedido guardado entre uma abertura do programa e outra: existe, e está na aba do Mercado Pago esperando pagar. <c>null</c> = nenhum pedido em aberto.</summary>
    public PendingOrderInfo? PendingOrder { get; private set; }

    /// <summary>Avisa quando o pedido pendente termina: aprovado, expirado, cancelado ou recusado.</summary>
    public event EventHandler<string>? OrderUpdated;

    /// <summary>O catálogo de planos publicado na Calrevik: preços e descontos saem todos dali — nenhum valor de plano mora aqui. Rede caída → a última carga que deu certo; nunca carregou → erro com o motivo.</summary>
    public async Task<PlanCatalog> LoadPlansAsync(CancellationToken ct = default)
    {
        try
        {
            // The cache is written only after PlanCatalog.Parse accepts the text, so a bad
            // download never replaces a good cached copy.
            string text = await Http.GetStringAsync(PlansUrl, ct);
            PlanCatalog plans = PlanCatalog.Parse(text);
            try
            {
                // Failing to write the cache is ignored. The catalog just downloaded is still
                // returned.
                File.WriteAllText(PlansCacheFile, text);
            }
            catch (IOException)
            {
            }
            return plans;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (File.Exists(PlansCacheFile))
            {
                // An unreadable or corrupt cache here throws its own exception and not
                // LicenseException.
                return PlanCatalog.Parse(File.ReadAllText(PlansCacheFile));
            }
            throw new LicenseException("Não foi possível carregar os planos (sem conexão com licencas.example).", ex);
        }
    }

    /// <summary>Cotação real, do servidor: valor, tipo (aquisição/renovação/upgrade) e o que o pagador vai ler no Pix. Lança <see cref="LicenseException"/> com o motivo do servidor quando não tem como vender.</summary>
    public async Task<Quote> QuoteAsync(OrderInput order, CancellationToken ct = default)
    {
        QuoteReply? r = await SendAsync("cotacao", Body(order), ct);
        // Desconto de afiliado e nome do afiliado vêm da mesma consulta — desconto é realidade do servidor, nunca pré-calculado aqui.
        return new Quote(r.Tipo ?? "", r.Valor ?? 0m, r.Descricao ?? "", r.DescontoAfiliado ?? 0m, r.Afiliado);
    }

    /// <summary>Nome do afiliado pelo código (<c>GET /licenca/api/afiliado?codigo=X</c>)·<c>null</c> = código inexistente; rede caída → exceção (a tela diz que não conferiu e deixa seguir).</summary>
    public async Task<string?> AffiliateNameAsync(string code, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await Http.GetAsync("afiliado?codigo=" + Uri.EscapeDataString(code.Trim()), ct);
        // 404 means the code does not exist. Any other error status throws, so the screen can tell
        // "not found" apart from "not checked".
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        QuoteReply? r = await response.Content.ReadFromJsonAsync<QuoteReply>(ct);
        if (!response.IsSuccessStatusCode || r is null)
        {
            throw new LicenseException(r?.Erro ?? $"O servidor de licenças respondeu {(int)response.StatusCode}.");
        }
        return r.Nome;
    }

    /// <summary>Cria o pedido no servidor e devolve o link de pagamento (seu checkout na conta da Calrevik). Lança <see cref="LicenseException"/> com o motivo do servidor quando não tem como vender.</summary>
    public async Task<PendingOrderInfo> CreateOrderAsync(OrderInput order, CancellationToken ct = default)
    {
        QuoteReply? r = await SendAsync("pedidos", Body(order), ct);
        if (r.Pedido is null || r.Link is null)
        {
            throw new LicenseException(r.Erro ?? "O servidor não devolveu o pedido.");
        }
        // O programa vai abrir esse endereço: só aceita HTTPS do Mercado Pago.
        if (!Uri.TryCreate(r.Link, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || !(uri.Host.EndsWith("mercadopago.com.br", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("mercadopago.com", StringComparison.OrdinalIgnoreCase)))
        {
            throw new LicenseException("Link de pagamento inesperado. Fale com o suporte.");
        }
        // CriadoEm is local time, unlike the UTC check timestamps.
        PendingOrder = new PendingOrderInfo(r.Pedido, r.Descricao ?? "", r.Valor ?? 0m, r.Link, DateTime.Now);
        // Saved so that the order timer can pick the payment up after a restart and install the
        // license without the screen open.
        SavePendingOrder();
        _log.LogInformation("Pedido {Order} criado: {Description} · R$ {Value}", r.Pedido, r.Descricao, r.Valor);
        return PendingOrder;
    }

    /// <summary>Consulta o pedido pendente. Pago → instala a licença e devolve mensagem pronta; expirado → encerra; em aberto → devolve a situação; cortado pela rede → <c>null</c>.</summary>
    public async Task<string?> CheckOrderAsync(CancellationToken ct = default)
    {
        PendingOrderInfo? order = PendingOrder;
        if (order is null)
        {
            return null;
        }
        try
        {
            using HttpResponseMessage response = await Http.GetAsync("pedidos/" + Uri.EscapeDataString(order.Pedido) + "?maquina=" + Uri.EscapeDataString(Machine.Code), ct);
            QuoteReply? r = await response.Content.ReadFromJsonAsync<QuoteReply>(ct);
            if (r is null)
            {
                return null;
            }
            // An error status with a body returns the server's message and keeps the order
            // pending. Only the listed final states clear it.
            if (!response.IsSuccessStatusCode)
            {
                return r.Erro;
            }
            switch (r.Situacao)
            {
                // Installing comes before clearing, so if Install throws the order remains pending
                // and is checked again on the next tick.
                case "aprovado" when r.Arquivo is not null:
                {
                    LicenseData data = Install(Convert.FromBase64String(r.Arquivo), "pedido " + order.Pedido);
                    ClearPendingOrder();
                    string message = $"Pagamento aprovado! Licença ativada: {data.PlanoNome}, {data.MaxEntradas} entrada(s), até {data.Validade:dd/MM/yyyy}.";
                    OrderUpdated?.Invoke(this, message);
                    return message;
                }
                case "expirado" or "cancelado" or "recusado":
                {
                    ClearPendingOrder();
                    string message = r.Situacao == "expirado"
                        ? "O pedido " + order.Pedido + " expirou sem pagamento."
                        : $"O pedido {order.Pedido} foi {r.Situacao}.";
                    OrderUpdated?.Invoke(this, message);
                    return message;
                }
                default:
                    // Ainda em aberto: devolve a situação do pagamento no Mercado Pago e segue esperando.
                    return r.MpStatus switch
                    {
                        "pending" or "in_process" => "Pagamento em processamento no Mercado Pago (boleto pode levar até 3 dias úteis).",
                        "rejected" => "O último pagamento foi recusado. Você pode abrir o pagamento de novo e tentar outro meio.",
                        _ => "Aguardando o pagamento no Mercado Pago.",
                    };
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or LicenseException or FormatException or JsonException or IOException)
        {
            _log.LogInformation("Consulta do pedido {Order} não foi possível: {Reason}", order.Pedido, ex.Message);
            return null;
        }
    }

    /// <summary>Descarta o pedido pendente: a próxima abertura não o consulta mais.</summary>
    public void ForgetPendingOrder() => ClearPendingOrder();

    private object Body(OrderInput o) => new
    {
        maquina = Machine.Code,
        cnpj = o.Cnpj,
        empresa = o.Empresa,
        email = o.Email,
        plano = o.Plano,
        meses = o.Meses,
        upgrade = o.Upgrade,
        afiliado = string.IsNullOrWhiteSpace(o.Afiliado) ? null : o.Afiliado.Trim().ToUpperInvariant(),
        whatsapp = string.IsNullOrWhiteSpace(o.Whatsapp) ? null : o.Whatsapp.Trim()
    };

    private static async Task<QuoteReply> SendAsync(string route, object body, CancellationToken ct)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync(route, body, ct);
        QuoteReply? r = await response.Content.ReadFromJsonAsync<QuoteReply>(ct);
        if (!response.IsSuccessStatusCode || r is null)
        {
            throw new LicenseException(r?.Erro ?? $"O servidor de licenças respondeu {(int)response.StatusCode}.");
        }
        return r;
    }

    private PendingOrderInfo? LoadPendingOrder()
    {
        try
        {
            // A missing, unreadable or malformed file all mean no pending order.
            return File.Exists(PendingFile) ? JsonSerializer.Deserialize<PendingOrderInfo>(File.ReadAllText(PendingFile)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private void SavePendingOrder()
    {
        try
        {
            Directory.CreateDirectory(DataPaths.AppDataFolder);
            File.WriteAllText(PendingFile, JsonSerializer.Serialize(PendingOrder));
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Não foi possível guardar o pedido pendente");
        }
    }

    private void ClearPendingOrder()
    {
        PendingOrder = null;
        // The in-memory order is cleared even if the file cannot be deleted, so a restart may load
        // it again.
        try { File.Delete(PendingFile); } catch (IOException) { }
    }

    /// <summary>Valida e copia para <see cref="FilePath"/>. Lança <see cref="LicenseException"/> com o motivo.</summary>
    public LicenseData Import(string path)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LicenseException("Não foi possível ler o arquivo: " + ex.Message, ex);
        }
        return Install(bytes, "arquivo");
    }

    private LicenseData Install(byte[] bytes, string origin)
    {
        // Open validates before anything touches the disk. A file that fails to open throws
        // LicenseException and leaves the installed license and the revoked flag as they were.
        LicenseData data = Open(bytes);

        Directory.CreateDirectory(DataPaths.AppDataFolder);
        string temp = FilePath + ".novo";
        File.WriteAllBytes(temp, bytes);
        // The license is written to a temporary file and then moved over the old one, so a failure
        // partway through never leaves a half-written licenca.lic for Load to reject.
        File.Move(temp, FilePath, overwrite: true);
        // Installing any valid license clears the revoked flag. Otherwise Load would keep showing
        // the revoked message whenever the file is missing.
        SetRevokedFlag(false);

        _log.LogWarning("Licença instalada ({Origin}): {Id} · {Empresa} · {Plano} ({Max}) · {Inicio:dd/MM/yyyy} a {Validade:dd/MM/yyyy}",
            origin, data.LicencaId, data.Empresa, data.PlanoNome, data.MaxEntradas, data.Inicio, data.Validade);

        // Load rereads from FilePath rather than reusing data, so Status always reflects what is
        // actually on disk.
        Load();
        Evaluate(notify: true, force: true);
        return data;
    }

    /// <summary>Relê o arquivo de licença e reavalia a situação.</summary>
    public void Refresh()
    {
        Load();
        Evaluate(notify: true);
    }

    private void Load()
    {
        // Both fields are reset first, so a failed read never leaves an earlier license in effect.
        _license = null;
        _problem = null;

        if (!File.Exists(FilePath))
        {
            // Sem arquivo: se a licença foi retirada pelo servidor, a tela mostra o aviso em vez de só a demonstração.
            if (RevokedFlag())
            {
                _problem = RevokedMessage;
            }
            return;
        }
        try
        {
            _license = Open(File.ReadAllBytes(FilePath));
        }
        catch (LicenseException ex)
        {
            _problem = ex.Message;
            _log.LogWarning("Licença recusada: {Reason}", ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _problem = "Não foi possível ler o arquivo de licença: " + ex.Message;
            _log.LogWarning(ex, "Falha ao ler a licença");
        }
    }

    private LicenseData Open(byte[] bytes)
    {
        using ECDsa publicKey = LicenseKeys.CreateVerifier();
        // A fresh verifier is created and disposed on every open.
        return LicenseFile.Open(bytes, Machine, publicKey, LicenseKeys.ProductSecret);
    }

    private void Evaluate(bool notify, bool force = false)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // ClockWentBack writes to the registry as a side effect. Each evaluation, including the
        // hourly timer, can advance the reference date.
        LicenseStatus next = LicenseStatus.Evaluate(_license, _problem, today, ClockWentBack(today));

        LicenseStatus previous = Status;
        Status = next;
        if (!notify)
        {
            return;
        }

        // force pula a comparação: "chamar" tem que soar mesmo com estado inalterado (o servidor devolveu a mesma licença).
        if (force || previous.State != next.State || previous.DaysLeft != next.DaysLeft || previous.License != next.License)
        {
            if (previous.State != next.State)
            {
                _log.LogWarning("Licença: {From} → {To}", previous.State, next.State);
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Retorna true se o relógio andou para trás. Avança a referência quando é "hoje".
    /// O limite de <see cref="ClockTolerance"/> dias absorve fuso e horário de verão.
    /// </summary>
    private bool ClockWentBack(DateOnly today)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;

            if (DateOnly.TryParseExact(key.GetValue(ClockValue) as string, "yyyy-MM-dd", out DateOnly last))
            {
                // The reference date is only moved forward, so setting the clock back more than
                // ClockTolerance days below the highest date ever seen reports the clock as going
                // back. Example: with a reference of 2025-03-10 and a tolerance of 2, the 8th
                // still passes and the 7th (day number 3 below) is flagged.
                if (today.DayNumber < last.DayNumber - ClockTolerance)
                {
                    return true;
                }
                // A date within the tolerance, or equal to the reference, is accepted without
                // rewriting the value, so a small step back never lowers the stored reference.
                if (today <= last)
                {
                    return false;
                }
            }

            // Reached on the first run (no value or unreadable value) and whenever today is past
            // the reference. This is the only place the reference advances.
            key.SetValue(ClockValue, today.ToString("yyyy-MM-dd"));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _log.LogWarning(ex, "Não foi possível guardar a data de referência da licença");
        }
        // A registry failure counts as "clock did not go back", so the program is never blocked by
        // a key it cannot open.
        return false;
    }

    public void Dispose()
    {
        _timer.Dispose();
        _online.Dispose();
        _onlineGate.Dispose();
        _orders.Dispose();
    }

    private sealed record TrialReply(
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("arquivo")] string? Arquivo,
        [property: JsonPropertyName("erro")] string? Erro,
        [property: JsonPropertyName("registro")] string? Registro = null);

    public sealed record OrderInput(
        string Cnpj,
        string Empresa,
        string Email,
        string Plano,
        int Meses,
        bool Upgrade,
        string? Afiliado = null,
        string? Whatsapp = null);

    public sealed record PendingOrderInfo(string Pedido, string Descricao, decimal Valor, string Link, DateTime CriadoEm);

    public sealed record Quote(string Tipo, decimal Valor, string Descricao, decimal DescontoAfiliado = 0m, string? Afiliado = null);

    private sealed record QuoteReply(
        [property: JsonPropertyName("tipo")] string? Tipo,
        [property: JsonPropertyName("valor")] decimal? Valor,
        [property: JsonPropertyName("descricao")] string? Descricao,
        [property: JsonPropertyName("pedido")] string? Pedido,
        [property: JsonPropertyName("link")] string? Link,
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("mpStatus")] string? MpStatus,
        [property: JsonPropertyName("arquivo")] string? Arquivo,
        [property: JsonPropertyName("erro")] string? Erro,
        [property: JsonPropertyName("descontoAfiliado")] decimal? DescontoAfiliado = null,
        [property: JsonPropertyName("afiliado")] string? Afiliado = null,
        [property: JsonPropertyName("nome")] string? Nome = null);

    private sealed record ServerReply(
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("arquivo")] string? Arquivo,
        [property: JsonPropertyName("erro")] string? Erro,
        [property: JsonPropertyName("hora")] DateTime? Hora,
        [property: JsonPropertyName("registro")] string? Registro = null);
}
