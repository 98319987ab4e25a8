/*
 * Seals each finished recording day: it computes a root from the day's audio and video segments,
 * stores it as an anchor row, registers it with the licensing server, fetches a timestamp for it,
 * and replaces stored receipts that no longer verify. A timer calls RunAsync, which runs the four
 * steps in a fixed order, each with its own database context. The steps share no state in memory,
 * only the IntegrityAnchors rows: a null SentUtc marks a row as unsent, and a null Timestamp marks
 * a sent row as unstamped. A network failure ends the current step's loop and leaves the remaining
 * rows for a later cycle. The public lookup methods can also be called on demand, outside the
 * timer.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using JaltaBex.App.Licensing;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App.Integrity;

/// <summary>
/// Sela os dias de gravação já encerrados: calcula a raiz de cada dia,
/// registra-a no servidor, obtém o carimbo de tempo e renova os recibos
/// que não conferem mais com a chave atual.
/// </summary>
public sealed class IntegrityAnchorService : IDisposable, ISealIdentity
{
    /// <summary>Hora a partir da qual o dia anterior conta como encerrado</summary>
    public static readonly TimeOnly AnchorAfter = new(0, 5);
    /// <summary>
    /// One shared client for every call, with relative paths resolved against BaseAddress. When the
    /// 20-second timeout expires, a TaskCanceledException is raised, which each loop catches as a
    /// lost connection.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://licenca.example/licenca/api/"),
        Timeout = TimeSpan.FromSeconds(20)
    };
    /// <summary>Quantos dias pedem carimbo de tempo em cada ciclo.</summary>
    private const int StampsPerCycle = 10;

    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly LicenseService _license;
    /// <summary>
    /// Optional; without it, stream sources fall back to the names stored in the database.
    /// </summary>
    private readonly RecorderManager? _recorders;
    private readonly ILogger _log;
    private readonly System.Threading.Timer _timer;
    private int _running;

    public IntegrityAnchorService(
        IDbContextFactory<AuditorDbContext> dbFactory,
        LicenseService license,
        ILogger<IntegrityAnchorService> log,
        RecorderManager? recorders = null)
    {
        _dbFactory = dbFactory;
        _license = license;
        _recorders = recorders;
        _log = log;
        // The first cycle runs two minutes after construction and then every 30 minutes. The
        // returned task is discarded, so RunAsync must catch its own exceptions, which it does.
        _timer = new System.Threading.Timer(
            _ => _ = RunAsync(),
            null,
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(30));
    }

    /// <summary>
    /// The machine code identifies this machine in every private request and signed message.
    /// </summary>
    public string MachineCode => _license.Machine.Code;

    /// <summary>Por que o registro da licença não está em dia, quando não está.</summary>
    public string? RegistrationProblem => _license.RegistrationProblem;

    /// <summary>
    /// Derived from the machine code and used only by the public verification lookup.
    /// </summary>
    public string PublicId => Seal.PublicId(MachineCode);

    /// <summary>
    /// Um ciclo: sela os dias fechados, envia os pendentes, completa os
    /// carimbos de tempo e renova os recibos que não conferem.
    /// </summary>
    public async Task RunAsync()
    {
        // Exchange returns the previous value, so a value of 1 means another cycle (from the timer
        // or a manual call) is still running. In that case the call returns at once instead of
        // waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // The order matters: new roots are created before sending, so they go out in the same
            // cycle, and sending comes before stamping because stamping only selects rows whose
            // SentUtc is already set.
            await CreatePendingAsync().ConfigureAwait(false);
            await SendPendingAsync().ConfigureAwait(false);
            await StampPendingAsync().ConfigureAwait(false);
            await RenewReceiptsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An exception that escapes a step ends the whole cycle, so the later steps wait for
            // the next tick.
            _log.LogError(ex, "Lacre: falha ao ancorar os dias");
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Calcula a raiz dos dias encerrados e ainda não selados. Dias sem
    /// material gravado não ganham raiz.
    /// </summary>
    private async Task CreatePendingAsync()
    {
        // Depois de AnchorAfter o dia de ontem já está encerrado; antes, só o de anteontem.
        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);
        // Example: at 00:03 on the 10th the last closed day is the 8th; at 00:05 or later it is
        // the 9th.
        var lastClosedDay = today.AddDays(TimeOnly.FromDateTime(now) >= AnchorAfter ? -1 : -2);

        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        // The cast to DateOnly? makes an empty table yield null instead of throwing.
        var anchored = await db.IntegrityAnchors.MaxAsync(a => (DateOnly?)a.Day).ConfigureAwait(false);
        // Only days after the newest anchored day are considered, so days at or before it are not
        // revisited.
        if (anchored is not null && anchored.Value >= lastClosedDay) return;

        // With no anchors yet, the window starts at DateTime.MinValue, so the first run covers all
        // recorded history.
        var fromUtc = anchored is null
            ? DateTime.MinValue
            : LocalMidnightUtc(anchored.Value.AddDays(1));
        // The window ends at the local midnight that closes the last closed day.
        var toUtc = LocalMidnightUtc(lastClosedDay.AddDays(1));
        var segments = await SealDays.LoadAsync(db, fromUtc, toUtc).ConfigureAwait(false);
        var videoSegments = await SealDays.LoadVideoAsync(db, fromUtc, toUtc).ConfigureAwait(false);
        // When there are no segments, no row is written, and the next cycle scans the same window
        // again.
        if (segments.Count == 0 && videoSegments.Count == 0) return;

        var sources = await SourcesAsync(db).ConfigureAwait(false);
        var byDay = segments.GroupBy(s => SealDays.DayOf(s.StartUtc))
            .ToDictionary(g => g.Key, g => g.ToList());
        var videoByDay = videoSegments.GroupBy(s => SealDays.DayOf(s.StartUtc))
            .ToDictionary(g => g.Key, g => g.ToList());

        // The union gives a root to a day that has only audio or only video, and the days are
        // processed in ascending order.
        foreach (var day in byDay.Keys.Union(videoByDay.Keys).Order())
        {
            // A day missing from one dictionary gets an empty list for that side.
            var inputs = SealDays.Inputs(byDay.GetValueOrDefault(day) ?? []);
            var videoInputs = SealDays.Inputs(videoByDay.GetValueOrDefault(day) ?? []);
            var root = Seal.DayRoot(day, inputs, videoInputs);
            // O conteúdo do dia, em claro, para quem verifica comparar com o que recebeu.
            var detail = JsonSerializer.Serialize(inputs.Select(i => (object)new
            {
                // Only audio entries carry a source. The property names here become the stored
                // detail, which SendPendingAsync later sends verbatim as "valor".
                id = i.InputId,
                audio = i.Folder,
                minutos = i.Minutes,
                cadeia = i.LastChain,
                fonte = sources.GetValueOrDefault(i.InputId)
            }).Concat(videoInputs.Select(v => (object)new
            {
                id = v.InputId,
                video = v.Folder,
                minutos = v.Minutes,
                cadeia = v.LastChain
            })));
            // The row is only added to the context. All days are persisted together by the single
            // save below.
            db.IntegrityAnchors.Add(new IntegrityAnchor
            {
                Day = day,
                Root = root,
                Detail = detail,
                CreatedUtc = DateTime.UtcNow
            });
            // The video part of the message is filled in only when the day has video inputs.
            _log.LogInformation(
                "Lacre: raiz do dia {Day:dd/MM/yyyy} calculada ({Inputs} entrada(s), {Minutes} minuto(s){Video})",
                day, inputs.Count, inputs.Sum(i => i.Minutes),
                videoInputs.Count > 0 ? $", vídeo: {videoInputs.Sum(v => v.Minutes)} minuto(s)" : "");
        }

        // If this save fails, no day is stored, and the same window is rebuilt next cycle.
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Tipo, nome e endereço público de cada entrada, registrados como fonte
    /// no detalhe do dia. Para streaming vale o nome que a transmissão
    /// anuncia, quando o gravador o conhece.
    /// </summary>
    private async Task<Dictionary<int, SealSource>> SourcesAsync(AuditorDbContext db)
    {
        // Url and StreamName come out null for inputs that have no stream source.
        var stations = await db.AudioInputs.AsNoTracking()
            .Select(i => new { i.Id, i.Name, i.SourceType, i.DeviceName, Url = i.StreamSource != null ? i.StreamSource.Url : null, StreamName = i.StreamSource != null ? i.StreamSource.Name : null })
            .ToListAsync().ConfigureAwait(false);
        var resolved = _recorders?.Recorders.ToDictionary(r => r.Input.Id, r => r.StreamStationName)
            ?? new Dictionary<int, string?>();
        // For streams the name is chosen in this order: the recorder's announced name, then the
        // stream source name, then the input name. Card inputs report their device name and no
        // URL.
        return stations.ToDictionary(
            i => i.Id,
            i => i.SourceType == AudioSourceType.Stream
                ? new SealSource("streaming", resolved.GetValueOrDefault(i.Id) ?? i.StreamName ?? i.Name, SealSources.PublicUrl(i.Url))
                : new SealSource("placa", i.DeviceName, null));
    }

    /// <summary>
    /// Envia ao servidor as raízes ainda não registradas e guarda o recibo
    /// assinado de cada uma.
    /// </summary>
    private async Task SendPendingAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        // Oldest first, so days are registered in order.
        var pending = await db.IntegrityAnchors
            .Where(a => a.SentUtc == null)
            .OrderBy(a => a.Day)
            .ToListAsync().ConfigureAwait(false);
        if (pending.Count == 0) return;

        using var verifier = LicenseKeys.CreateVerifier();
        var registration = RegistrationKey.Default;

        foreach (var anchor in pending)
        {
            try
            {
                // Detail is parsed back into a JsonElement so the server receives nested JSON
                // rather than a string. The proof signs the message built from the machine code,
                // day and root.
                using var response = await Http.PostAsJsonAsync("integridade", new
                {
                    maquina = MachineCode,
                    dia = anchor.Day.ToString("yyyy-MM-dd"),
                    raiz = anchor.Root,
                    // O conteúdo do dia em claro.
                    valor = JsonSerializer.Deserialize<JsonElement>(anchor.Detail),
                    // A chave pública da máquina.
                    chave = registration.PublicKey,
                    // A prova de posse da chave, assinando a raiz do dia.
                    prova = registration.Sign(Seal.RegistrationMessage(MachineCode, anchor.Day, anchor.Root))
                }).ConfigureAwait(false);

                // The body is read even when the status is an error, so the server's error text
                // can be kept. A body that is not JSON throws a JsonException, which is caught
                // below.
                var reply = await response.Content
                    .ReadFromJsonAsync<Reply>().ConfigureAwait(false);
                // An incomplete reply only records the error. SentUtc stays null, so the row is
                // retried next cycle.
                if (!response.IsSuccessStatusCode || reply?.Recibo is null || reply.RecebidoEm is null)
                {
                    anchor.LastError = reply?.Erro ?? $"servidor respondeu {(int)response.StatusCode}";
                    continue;
                }

                // The receipt is checked locally against the current verifier key before anything
                // is stored.
                if (!Seal.VerifyReceipt(verifier, MachineCode, anchor.Day, anchor.Root, reply.RecebidoEm, reply.Recibo))
                {
                    anchor.LastError = "recibo do servidor com assinatura inválida";
                    _log.LogWarning("Lacre: recibo inválido para {Day:dd/MM/yyyy}", anchor.Day);
                    continue;
                }

                // Setting SentUtc is what makes the row eligible for StampPendingAsync.
                anchor.SentUtc = DateTime.UtcNow;
                anchor.ServerReceivedUtc = reply.RecebidoEm;
                anchor.Receipt = reply.Recibo;
                anchor.LastError = null;
                // A divergent reply is still stored as sent; it is only logged as an error.
                if (reply.Divergente)
                {
                    _log.LogError("Lacre: o servidor já tinha OUTRA raiz para {Day:dd/MM/yyyy} (registro do dia alterado?)", anchor.Day);
                }
                else
                {
                    _log.LogInformation("Lacre: dia {Day:dd/MM/yyyy} ancorado no servidor ({Received})", anchor.Day, reply.RecebidoEm);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // The break leaves the remaining rows untouched. The errors recorded so far are
                // saved along with any successes.
                anchor.LastError = "sem conexão com o servidor";
                break;
            }
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Obtém pelo servidor o carimbo de tempo dos dias já registrados e ainda
    /// sem ele, começando pelos mais recentes, e confere o carimbo contra a raiz.
    /// </summary>
    private async Task StampPendingAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync().ConfigureAwait(false);
        // Newest first, at most 10 per cycle. Example: 25 unstamped days need three cycles, with
        // the oldest five stamped last.
        var pending = await db.IntegrityAnchors
            .Where(a => a.SentUtc != null && a.Timestamp == null)
            .OrderByDescending(a => a.Day)
            .Take(StampsPerCycle)
            .ToListAsync().ConfigureAwait(false);
        if (pending.Count == 0) return;

        foreach (var anchor in pending)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync("integridade/carimbo", new
                {
                    maquina = MachineCode,
                    dia = anchor.Day.ToString("yyyy-MM-dd")
                }).ConfigureAwait(false);

                var reply = await response.Content
                    .ReadFromJsonAsync<StampReply>()
                    .ConfigureAwait(false);
                // Success requires a success status, Situacao "carimbada" and a non-null token,
                // which the pattern binds to tsr.
                if (!response.IsSuccessStatusCode
                    || reply?.Situacao != "carimbada"
                    || reply.Carimbo is not { Tsr: { } tsr })
                {
                    // Registra o motivo uma vez por causa, em vez de a cada ciclo.
                    var error = reply?.Erro
                        ?? (reply?.Situacao == "nenhuma"
                            ? "o servidor não tem a âncora do dia"
                            : $"servidor respondeu {(int)response.StatusCode}");
                    // A repeated identical error is stored again but not logged. Example: the same
                    // refusal every 30 minutes is logged once.
                    if (error != anchor.TimestampError)
                        _log.LogInformation(
                            "Lacre: dia {Day:dd/MM/yyyy} ainda sem carimbo de tempo ({Error})",
                            anchor.Day, error);
                    anchor.TimestampError = error;
                    continue;
                }

                // The token is checked locally against the stored root, not just accepted from the
                // server.
                var check = AnchorTimestamp.Verify(tsr, anchor.Root);
                if (!check.Valid)
                {
                    var error = string.Concat("carimbo recusado: ", check.Problem);
                    if (error != anchor.TimestampError)
                        _log.LogWarning("Lacre: carimbo de tempo do dia {Day:dd/MM/yyyy} recusado ({Problem})", anchor.Day, check.Problem);
                    anchor.TimestampError = error;
                    continue;
                }

                // A missing authority is stored as an empty string, and the issue time is taken
                // from the local check.
                anchor.Timestamp = tsr;
                anchor.TimestampAuthority = reply.Carimbo!.Autoridade ?? "";
                anchor.TimestampUtc = check.IssuedUtc;
                anchor.TimestampError = null;
                _log.LogInformation(
                    "Lacre: dia {Day:dd/MM/yyyy} com carimbo de tempo ({Authority}, {Issued:dd/MM/yyyy HH:mm:ss})",
                    anchor.Day, anchor.TimestampAuthority, check.IssuedUtc?.ToLocalTime());
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                anchor.TimestampError = "sem conexão com o servidor";
                break;
            }
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Renova os recibos guardados que não conferem com a chave atual,
    /// quando o servidor confirma a mesma raiz. Devolve quantos foram renovados.
    /// </summary>
    public async Task<int> RenewReceiptsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Every row with a receipt is loaded on every call, so each stored receipt is rechecked
        // each cycle.
        var stored = await db.IntegrityAnchors
            .Where(a => a.Receipt != null && a.ServerReceivedUtc != null)
            .ToListAsync(ct).ConfigureAwait(false);

        using var verifier = LicenseKeys.CreateVerifier();
        // Only receipts that fail the check with the current key are kept, ordered oldest first.
        var anchors = stored
            .Where(a => !Seal.VerifyReceipt(verifier, MachineCode, a.Day, a.Root, a.ServerReceivedUtc!, a.Receipt!))
            .OrderBy(a => a.Day)
            .ToList();

        var renewed = 0;
        foreach (var anchor in anchors)
        {
            // A null result, whether caused by a network failure or by a day the server does not
            // report as anchored, ends the loop, and the later days wait for the next call.
            var remote = await LookupAsync(anchor.Day, ct).ConfigureAwait(false);
            if (remote is null) break;

            if (RenewFrom(anchor, remote))
            {
                renewed++;
                _log.LogInformation("Lacre: recibo do dia {Day:dd/MM/yyyy} renovado com a chave atual da Lumetra", anchor.Day);
            }
            else
            {
                _log.LogWarning("Lacre: recibo do dia {Day:dd/MM/yyyy} não confere e o servidor não confirmou a mesma raiz", anchor.Day);
            }
        }

        // Rows are saved only when at least one receipt changed, because the warning path modifies
        // nothing.
        if (renewed > 0) await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return renewed;
    }

    /// <summary>Troca o recibo guardado pelo do servidor, se a raiz e o recebimento conferem.</summary>
    public static bool RenewFrom(IntegrityAnchor anchor, ServerAnchor remote)
    {
        // The rule in CanRenewReceipt compares the local root and receipt time with the server's,
        // and takes the remote receipt's validity into account. Only the receipt is replaced;
        // ServerReceivedUtc keeps its stored value.
        if (!Seal.CanRenewReceipt(anchor.Root, anchor.ServerReceivedUtc, remote.Root, remote.ReceivedUtc, remote.ReceiptValid))
            return false;
        anchor.Receipt = remote.Receipt;
        return true;
    }

    /// <summary>A âncora pública de um dia e de uma entrada, com a assinatura conferida</summary>
    public async Task<PublicAnchor?> PublicLookupAsync(DateOnly day, int input, CancellationToken ct = default)
    {
        try
        {
            // The request is keyed by public id, day and input number, never by the machine code.
            var reply = await Http.GetFromJsonAsync<PublicReply>(
                $"verificacao?id={PublicId}&dia={day:yyyy-MM-dd}&entrada={input}", ct)
                .ConfigureAwait(false);
            // Every field has to be present, otherwise the result is null just as for an
            // unanchored day.
            if (reply?.Situacao != "ancorada"
                || reply.Raiz is not { } root
                || reply.RecebidoEm is not { } received || reply.Fontes is not { } sources
                || reply.Titular is not { } holder || reply.Assinatura is not { } signature)
                return null;

            using var verifier = LicenseKeys.CreateVerifier();
            // The anchor is returned only when the signature verifies against this public id and
            // day. The divergence flag is passed through as the server sent it.
            return Seal.VerifyPublic2(verifier, PublicId, day, root, received, input, sources, holder, signature)
                ? new PublicAnchor(root, received, input, sources, holder, signature, reply.Divergente)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network and parse failures look the same to callers as a missing anchor.
            return null;
        }
    }

    /// <summary>A âncora que o servidor guarda para o dia, ou null se não há ou não respondeu</summary>
    public async Task<ServerAnchor?> LookupAsync(DateOnly day, CancellationToken ct = default)
    {
        try
        {
            // The machine code is escaped for the query string, and the day uses the same
            // yyyy-MM-dd form as registration.
            var reply = await Http.GetFromJsonAsync<Reply>(
                $"integridade?maquina={Uri.EscapeDataString(MachineCode)}&dia={day:yyyy-MM-dd}", ct)
                .ConfigureAwait(false);
            if (reply?.Situacao != "ancorada"
                || reply.Raiz is not { } root
                || reply.RecebidoEm is not { } received
                || reply.Recibo is not { } receipt)
                return null;

            using var verifier = LicenseKeys.CreateVerifier();
            // ReceiptValid is computed here rather than trusted from the server. The anchor is
            // still returned when it is false, and callers such as RenewFrom decide what to do.
            return new ServerAnchor(root, received,
                Seal.VerifyReceipt(verifier, MachineCode, day, root, received, receipt),
                reply.Divergente, receipt);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: with a local offset of UTC-3, midnight of the 10th becomes 03:00 UTC on the 10th.
    /// </summary>
    public static DateTime LocalMidnightUtc(DateOnly day) =>
        day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

    public void Dispose()
    {
        // Stops future ticks. A cycle that is already running is not awaited.
        _timer.Dispose();
    }

    /// <summary>
    /// Shared by the registration POST and the lookup GET, since both reply with these fields.
    /// </summary>
    private sealed record Reply(
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("raiz")] string? Raiz,
        [property: JsonPropertyName("recebidoEm")] string? RecebidoEm,
        [property: JsonPropertyName("recibo")] string? Recibo,
        [property: JsonPropertyName("divergente")] bool Divergente,
        [property: JsonPropertyName("erro")] string? Erro);

    /// <summary>
    /// Receipt defaults to empty when a caller builds the record without one.
    /// </summary>
    public sealed record ServerAnchor(string Root, string ReceivedUtc, bool ReceiptValid, bool Divergent, string Receipt = "");

    private sealed record StampReply(
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("raiz")] string? Raiz,
        [property: JsonPropertyName("carimbo")] StampData? Carimbo,
        [property: JsonPropertyName("erro")] string? Erro);

    private sealed record StampData(
        [property: JsonPropertyName("autoridade")] string? Autoridade,
        [property: JsonPropertyName("emitidoEm")] string? EmitidoEm,
        [property: JsonPropertyName("tsr")] string? Tsr);

    /// <summary>
    /// Fontes and Titular are kept as the exact strings the signature covers, so they are not
    /// parsed.
    /// </summary>
    private sealed record PublicReply(
        [property: JsonPropertyName("situacao")] string? Situacao,
        [property: JsonPropertyName("raiz")] string? Raiz,
        [property: JsonPropertyName("recebidoEm")] string? RecebidoEm,
        [property: JsonPropertyName("fontes")] string? Fontes,
        [property: JsonPropertyName("assinatura")] string? Assinatura,
        [property: JsonPropertyName("divergente")] bool Divergente,
        [property: JsonPropertyName("titular")] string? Titular);

    /// <summary>
    /// The record holds exactly the fields the public signature covers, so Message can rebuild the
    /// signed text.
    /// </summary>
    public sealed record PublicAnchor(string Root, string ReceivedUtc, int Input, string Sources, string Holder, string Signature, bool Divergent)
    {
        /// <summary>A mensagem assinada que a verificação pública confere</summary>
        public string Message(string publicId, DateOnly day) =>
            Seal.VerifyMessage2(publicId, day, Root, ReceivedUtc, Input, Sources, Holder);
    }
}
