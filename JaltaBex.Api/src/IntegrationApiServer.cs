/*
 * Hosts the local-network HTTPS integration API on Kestrel and exposes read endpoints for inputs,
 * spots, schedule and results, plus an import endpoint. StartAsync builds and starts the app, and
 * every request then passes through Pipeline, which checks the caller's network, Bearer key and
 * licence before the rate limiter and the mapped routes run. Pipeline and the handlers pass data
 * to each other through two HttpContext.Items keys: the key name and an import summary. LogAsync
 * reads both after the handler returns to record the call. Errors are answered as problem+json
 * bodies written either directly or through IResult.
 */
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.RateLimiting;
using JaltaBex.Core.Entities;
using JaltaBex.Core.LiveRead;
using JaltaBex.Data;
using JaltaBex.Matching;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Api;

/// <summary>
/// A API HTTP de integração. Roda dentro do processo do Auditor, escutando na rede local (Kestrel direto). As respostas são JSON
/// (português).
/// </summary>
public sealed class IntegrationApiServer : IAsyncDisposable
{
    /// <summary>
    /// 50 MiB; the 413 message divides this by 1048576 to show "50 MB".
    /// </summary>
    public const long MaxRequestBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Inclusive day count, so a range from day N to day N+92 is the widest one accepted.
    /// </summary>
    public const int MaxDays = 93;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// HttpContext.Items key where Pipeline stores the validated key's name for the final log
    /// entry.
    /// </summary>
    private const string KeyItem = "auditor.chave";
    /// <summary>
    /// Set only by ImportAsync; its presence makes LogAsync label the call "Importação" and use
    /// this text as the summary.
    /// </summary>
    private const string SummaryItem = "auditor.resumo";

    private readonly WebApplication _app;

    private IntegrationApiServer(WebApplication app, int port)
    {
        _app = app;
        Port = port;
    }

    /// <summary>
    /// The port actually bound, which differs from the requested one when the OS picks it (for
    /// example when 0 is passed).
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// Requests pass through Pipeline first, then the rate limiter, then the routes, because of the
    /// order of app.Use and UseRateLimiter. The network, key and licence checks therefore run
    /// before rate limiting.
    /// </summary>
    public static async Task<IntegrationApiServer> StartAsync(ApiDependencies d, int port, Func<X509Certificate2> certificate, CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // Host logging is sent to the application's own ILoggerFactory (d.Logs) instead of the
        // default providers.
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<ILoggerFactory>(d.Logs);
        builder.Services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
        builder.Services.AddSingleton(d);

        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        builder.Services.AddRateLimiter(o =>
        {
            o.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(ctx =>
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                // Requests are grouped by the last 12 characters of the Authorization header, so
                // each key gets its own budget. A header of 12 characters or fewer, such as an
                // empty one, falls back to the remote IP address, or "?" when there is none.
                var partition = auth.Length > 12 ? auth[^12..] : ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
                // 120 requests per one-minute fixed window, with QueueLimit 0, so excess requests
                // are rejected at once instead of waiting.
                return RateLimitPartition.GetFixedWindowLimiter(partition, _ => new FixedWindowRateLimiterOptions { PermitLimit = 120, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 });
            });
            o.OnRejected = async (ctx, token) => await WriteProblemAsync(ctx.HttpContext, StatusCodes.Status429TooManyRequests, "Muitas requisições", "Limite de 120 requisições por minuto. Tente de novo em instantes.");
        });

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = MaxRequestBytes;
            k.ListenAnyIP(port, l =>
            {
                l.Protocols = HttpProtocols.Http1AndHttp2;
                // The selector runs on each TLS handshake, so a certificate returned by the
                // delegate takes effect without a restart.
                l.UseHttps(h => h.ServerCertificateSelector = (_, _) => certificate());
            });
        });

        var app = builder.Build();
        app.Use(Pipeline);
        app.UseRateLimiter();
        Map(app);

        await app.StartAsync(ct);
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        var actualPort = address != null && Uri.TryCreate(address.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost"), UriKind.Absolute, out var uri) ? uri.Port : port;
        return new IntegrationApiServer(app, actualPort);
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first lets in-flight requests finish before the host is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ------------------------------------------------------------------ pipeline

    /// <summary>status e openapi.json dispensam a chave; o resto exige, além da rede local, chave válida + licença ativa.</summary>
    private static bool IsOpen(PathString path) => path.Equals("/api/v1/status", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/v1/openapi.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Order matters here: the local-network check comes first, then the Bearer key, then the
    /// licence. The key is checked before the licence so that an unlicensed call can still be
    /// logged under its key name. Open paths skip the key and licence checks and are never written
    /// to the integration log.
    /// </summary>
    private static async Task Pipeline(HttpContext ctx, Func<Task> next)
    {
        var d = ctx.RequestServices.GetRequiredService<ApiDependencies>();
        var log = d.Logs.CreateLogger("JaltaBex.Api");
        var watch = Stopwatch.StartNew();
        var ip = ctx.Connection.RemoteIpAddress;

        if (!LocalNetwork.IsLocal(ip))
        {
            log.LogWarning("API: acesso recusado de fora da rede local ({Ip})", ip);
            await WriteProblemAsync(ctx, 403, "Acesso só pela rede local", "A API do Auditor de Mídia só atende computadores da rede local.");
            return;
        }

        var open = IsOpen(ctx.Request.Path);
        if (!open)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            // Strips the 7-character "Bearer " prefix case-insensitively. Any other scheme leaves
            // the token null, and ValidateKeyAsync receives that null.
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
            var key = await d.Integration.ValidateKeyAsync(token, ctx.RequestAborted);
            if (key is null)
            {
                ctx.Response.Headers.WWWAuthenticate = "Bearer";
                await WriteProblemAsync(ctx, 401, "Chave de API inválida", "Envie a chave no cabeçalho \"Authorization: Bearer am_…\". As chaves são criadas no Auditor de Mídia em Configurações → Integração.");
                await LogAsync(d, ctx, "(sem chave)", watch, log);
                return;
            }
            // Stored before the licence check so that both the 403 log entry and the final log
            // entry carry the key name.
            ctx.Items[KeyItem] = key.Name;
            if (!d.Licensed())
            {
                await WriteProblemAsync(ctx, 403, "Licença necessária", "A integração (API) faz parte da licença do Auditor de Mídia. Ative uma licença na tela Licença.");
                await LogAsync(d, ctx, key.Name, watch, log);
                return;
            }
        }

        try
        {
            await next();
        }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException ex) when (ex.StatusCode == 413)
        {
            await WriteProblemAsync(ctx, 413, "Envio grande demais", $"O limite é de {MaxRequestBytes / 1048576} MB por requisição. Divida a importação.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "API: falha em {Method} {Path}", ctx.Request.Method, ctx.Request.Path);
            if (!ctx.Response.HasStarted) await WriteProblemAsync(ctx, 500, "Erro no Auditor de Mídia", ex.Message);
        }

        if (!open) await LogAsync(d, ctx, ctx.Items[KeyItem] as string ?? "?", watch, log);
    }

    /// <summary>
    /// Success means a status below 400. Failure to write the integration log is only logged as a
    /// warning, so it never changes the response already produced.
    /// </summary>
    private static async Task LogAsync(ApiDependencies d, HttpContext ctx, string source, Stopwatch watch, ILogger log)
    {
        var status = ctx.Response.StatusCode;
        var imported = ctx.Items[SummaryItem] is string;
        var entry = new IntegrationLog
        {
            Origin = IntegrationOrigin.Api,
            Source = source,
            Action = imported ? "Importação" : $"{ctx.Request.Method} {ctx.Request.Path}",
            Ip = ctx.Connection.RemoteIpAddress?.ToString(),
            StatusCode = status,
            Success = status < 400,
            Summary = ctx.Items[SummaryItem] as string ?? (status < 400 ? "ok" : $"HTTP {status}"),
            DurationMs = (int)watch.ElapsedMilliseconds,
        };
        try { await d.Integration.LogAsync(entry); }
        catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "API: não foi possível registrar a chamada"); }
        log.Log(status < 400 ? LogLevel.Information : LogLevel.Warning, "API {Source} {Ip}: {Action} → {Status} ({Ms} ms) {Summary}",
            source, entry.Ip, entry.Action, status, entry.DurationMs, entry.Summary);
    }

    /// <summary>
    /// Does nothing once the response has started, because the status and headers can no longer
    /// change. The "erros" key is added only when a list is given.
    /// </summary>
    private static async Task WriteProblemAsync(HttpContext ctx, int status, string title, string detail, IReadOnlyList<string>? errors = null)
    {
        if (ctx.Response.HasStarted) return;
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/problem+json; charset=utf-8";
        var body = new Dictionary<string, object?> { ["title"] = title, ["status"] = status, ["detail"] = detail };
        if (errors != null) body["erros"] = errors;
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(body, Json));
    }

    /// <summary>
    /// Unlike WriteProblemAsync, this always includes the "erros" key, which is serialized as null
    /// when no list is passed.
    /// </summary>
    private static IResult Problem(int status, string title, string detail, IReadOnlyList<string>? errors = null)
        => Results.Json(new Dictionary<string, object?> { ["title"] = title, ["status"] = status, ["detail"] = detail, ["erros"] = errors },
            Json, "application/problem+json", status);

    // ------------------------------------------------------------------ rotas

    private static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/v1");

        api.MapGet("/status", (ApiDependencies d) => Results.Json(new StatusResposta("Auditor de Mídia", d.Version, d.Licensed(), LocalNetwork.HostName, DateTimeOffset.Now), Json));

        api.MapGet("/openapi.json", () =>
        {
            // The OpenAPI document is read from an embedded assembly resource on each request.
            using var stream = typeof(IntegrationApiServer).Assembly.GetManifestResourceStream("JaltaBex.Api.openapi.json")!;
            using var reader = new StreamReader(stream);
            return Results.Text(reader.ReadToEnd(), "application/json; charset=utf-8");
        });

        // Only active inputs are listed.
        api.MapGet("/entradas", async (ApiDependencies d, CancellationToken ct) =>
            Results.Json((await d.Inputs.GetAllAsync(ct)).Where(i => i.IsActive).Select(i => new EntradaResposta(i.Id, i.Name, i.FolderName, i.ShouldRecord)).ToList(), Json));

        api.MapGet("/spots", async (string? entrada, ApiDependencies d, CancellationToken ct) =>
        {
            var (inputId, problem) = await ResolveInputAsync(d, entrada, ct);
            if (problem != null) return problem;
            var summaries = await d.Spots.GetAllAsync(inputId, ct);
            // Durations are rounded to 2 decimals. The kind is reported as "testemunhal" for
            // live-read spots and "gravado" otherwise.
            return Results.Json(summaries.Select(s => new SpotResposta(s.Spot.Id, s.InputName, s.Spot.Code, s.Spot.Name, s.Spot.Advertiser, Math.Round(s.Spot.DurationSeconds, 2), s.ScheduledCount, s.AuditedCount, s.NextUtc is { } next ? ApiCodes.Local(next) : null, s.OpenPeriods, s.Spot.IsLiveRead ? "testemunhal" : "gravado")).ToList(), Json);
        });

        api.MapGet("/grade", async (string? de, string? ate, string? entrada, ApiDependencies d, CancellationToken ct) =>
        {
            if (ParsePeriod(de, ate) is not { } period) return PeriodProblem();
            var (inputId, problem) = await ResolveInputAsync(d, entrada, ct);
            if (problem != null) return problem;

            // Schedule items are queried by a UTC instant range, while open periods are queried by
            // local dates.
            var (fromUtc, toUtc) = Utc(period.From, period.To);
            var items = await d.Schedule.GetRangeAsync(fromUtc, toUtc, inputId, 20_000, ct);
            var periods = await d.Opens.GetOverlappingAsync(period.From, period.To, inputId, ct);
            // The id-to-name map labels periods by their spot's input. A missing spot or input
            // yields an empty name.
            var inputs = (await d.Inputs.GetAllAsync(ct)).ToDictionary(i => i.Id, i => i.Name);

            return Results.Json(new GradeResposta(period.From, period.To,
                items.Select(i => { var (status, label) = ApiCodes.Status(i); return new HorarioResposta(i.Id, i.AudioInput?.Name ?? "", i.Spot?.Code ?? "", i.Spot?.Name ?? "", i.Spot?.Advertiser ?? "", ApiCodes.Local(i.ScheduledUtc), ApiCodes.Origin(i.Source), i.ToleranceSeconds, status, label); }).ToList(),
                periods.Select(o => new PeriodoResposta(o.Id, inputs.GetValueOrDefault(o.Spot?.AudioInputId ?? 0, ""), o.Spot?.Code ?? "", o.Spot?.Name ?? "", o.FromDate, o.ToDate, o.WindowStart?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), o.WindowEnd?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), o.MinPerDay)).ToList()), Json);
        });

        api.MapGet("/resultados", async (string? de, string? ate, string? entrada, string? anunciante, ApiDependencies d, CancellationToken ct) =>
        {
            if (ParsePeriod(de, ate) is not { } period) return PeriodProblem();
            var (inputId, problem) = await ResolveInputAsync(d, entrada, ct);
            if (problem != null) return problem;
            // A blank advertiser means no advertiser filter; otherwise the value is trimmed.
            var filter = ResultFilter.ForLocalDays(period.From, period.To, inputId, string.IsNullOrWhiteSpace(anunciante) ? null : anunciante.Trim());
            var results = await d.Schedule.GetResultsAsync(filter, ct);
            return Results.Json(results.Select(i =>
            {
                var r = i.Result!;
                var (status, label) = ApiCodes.Status(i);
                // A plain transcript is included only for live-read spots that have one. For other
                // spots it is null.
                return new ResultadoResposta(i.Id, i.AudioInput?.Name ?? "", i.Spot?.Code ?? "", i.Spot?.Name ?? "", i.Spot?.Advertiser ?? "", ApiCodes.Local(i.ScheduledUtc), ApiCodes.Origin(i.Source), status, label, r.DetectedUtc is { } det ? ApiCodes.Local(det) : null, r.OffsetSeconds, r.Coverage, r.Confidence, r.Message ?? "", i.Spot?.IsLiveRead == true ? "testemunhal" : "gravado", i.Spot?.IsLiveRead == true && r.Transcript is { } tr ? LiveReadMatcher.Plain(tr) : null);
            }).ToList(), Json);
        });

        // Antiforgery is disabled because callers are API clients authenticating with a Bearer
        // key, not browser forms.
        api.MapPost("/importacoes", ImportAsync).DisableAntiforgery();
    }

    /// <summary>Recebe o JSON da importação (multipart "grade" + áudios, ou só o JSON) e roda a mesma importação do app.</summary>
    private static async Task<IResult> ImportAsync(HttpContext ctx, ApiDependencies d, CancellationToken ct)
    {
        // Each import gets its own temp folder, named with a GUID. The folder is removed in the
        // finally block, and IO or permission errors during that removal are ignored.
        var dir = Path.Combine(Path.GetTempPath(), "JaltaBex-api", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string? json = null;
            var uploaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync(ct);
                // A non-blank "grade" form field takes precedence. Because json is already set, no
                // uploaded file is then treated as the JSON.
                if (form.TryGetValue("grade", out var jsonValue) && !string.IsNullOrWhiteSpace(jsonValue)) json = jsonValue.ToString();
                foreach (var file in form.Files)
                {
                    // Backslashes are turned into slashes first so that GetFileName strips
                    // Windows-style directories as well. For example, "a\\b\\x.mp3" becomes
                    // "x.mp3", which keeps writes inside the temp folder.
                    var name = Path.GetFileName(file.FileName.Replace('\\', '/'));
                    if (json is null && (file.Name.Equals("grade", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                    {
                        using var reader = new StreamReader(file.OpenReadStream());
                        json = await reader.ReadToEndAsync(ct);
                        continue;
                    }
                    // Empty names and names with invalid characters are skipped silently. A
                    // repeated name overwrites the earlier file, and the set still holds it only
                    // once.
                    if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                    await using var target = File.Create(Path.Combine(dir, name));
                    await file.CopyToAsync(target, ct);
                    uploaded.Add(name);
                }
            }
            else if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                using var reader = new StreamReader(ctx.Request.Body);
                json = await reader.ReadToEndAsync(ct);
            }
            else return Problem(415, "Formato não suportado", "Envie application/json (só a grade) ou multipart/form-data (campo \"grade\" com o JSON + os áudios).");

            if (string.IsNullOrWhiteSpace(json)) return Problem(400, "Grade ausente", "Envie o JSON da importação no corpo (application/json) ou no campo \"grade\" (multipart).");

            var path = Path.Combine(dir, "grade.json");
            // The audio files and grade.json end up in the same folder, and the importer is given
            // the path of that JSON.
            await File.WriteAllTextAsync(path, MatchUploadedFiles(json, uploaded), ct);

            var report = await d.Importer.ImportAsync(path, ct);
            var result = new ImportacaoResposta(report.Success, report.SpotsCreated, report.SpotsUpdated, report.ScheduleCreated, report.ScheduleSkipped, report.PeriodsCreated, report.Errors);
            ctx.Items[SummaryItem] = report.Success ? $"{report.SpotsCreated} spot(s) novo(s), {report.SpotsUpdated} atualizado(s), {report.ScheduleCreated} horário(s), {report.PeriodsCreated} período(s)" : $"{report.Errors.Count} erro(s): {report.Errors.FirstOrDefault()}";
            // A failed import still returns the full report, but with status 422.
            return report.Success ? Results.Json(result, Json) : Results.Json(result, Json, "application/json", 422);
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Troca o <c>file</c> de cada spot pelo nome simples do áudio quando esse nome veio no envio multipart
    /// (sem distinguir maiúsculas/minúsculas); o resto do JSON fica como está.</summary>
    public static string MatchUploadedFiles(string json, IReadOnlySet<string> uploaded)
    {
        // With nothing uploaded, or with JSON that is unparseable or not an object, the input is
        // returned unchanged. Otherwise the output is re-serialized, so any comments and trailing
        // commas are dropped.
        if (uploaded.Count == 0) return json;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException) { return json; }
        if (root is not JsonObject obj) return json;

        // Both "spots" and "file" are matched case-insensitively. Only string "file" values are
        // considered, and spots that are not objects are skipped.
        var spots = obj.FirstOrDefault(p => p.Key.Equals("spots", StringComparison.OrdinalIgnoreCase)).Value as JsonArray;
        foreach (var spot in spots?.OfType<JsonObject>() ?? [])
        {
            var file = spot.FirstOrDefault(p => p.Key.Equals("file", StringComparison.OrdinalIgnoreCase));
            if (file.Value?.GetValueKind() is not JsonValueKind.String) continue;
            var name = Path.GetFileName(file.Value.GetValue<string>().Replace('\\', '/'));
            // For example, "C:\\audios\\Spot1.mp3" becomes "Spot1.mp3" when the set contains that
            // name. ImportAsync's set ignores case, so "spot1.mp3" also matches. The original key
            // spelling is kept.
            if (uploaded.Contains(name)) spot[file.Key] = name;
        }
        return obj.ToJsonString();
    }

    // ------------------------------------------------------------------ helpers

    private static async Task<(int? InputId, IResult? Problem)> ResolveInputAsync(ApiDependencies d, string? entrada, CancellationToken ct)
    {
        // A blank value means no input filter: both items of the tuple are null.
        if (string.IsNullOrWhiteSpace(entrada)) return (null, null);
        var text = entrada.Trim();
        var inputs = await d.Inputs.GetAllAsync(ct);
        // A numeric value matches only by Id, so "12" never matches an input named "12". Any other
        // text matches Name or FolderName, ignoring case.
        var input = int.TryParse(text, out var id) ? inputs.FirstOrDefault(i => i.Id == id) : inputs.FirstOrDefault(i => string.Equals(i.Name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(i.FolderName, text, StringComparison.OrdinalIgnoreCase));
        return input is null
            ? (null, Problem(404, "Entrada não encontrada", $"Não há entrada \"{text}\". Veja os nomes em GET /api/v1/entradas."))
            : (input.Id, null);
    }

    /// <summary>Período (de, ate) com dias locais inclusivo — padrão hoje/hoje — limitado a <see cref="MaxDays"/> dias.</summary>
    private static Period? ParsePeriod(string? de, string? ate)
    {
        // Both bounds default to today. If only "ate" is given, the range starts today.
        var from = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(de) && !DateOnly.TryParseExact(de, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out from)) return null;
        var to = from;
        if (!string.IsNullOrWhiteSpace(ate) && !DateOnly.TryParseExact(ate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out to)) return null;
        // Null covers a bad format, an end before the start, or more than MaxDays days. For
        // example, a start and end 93 days apart give 94 days, which is rejected.
        if (to < from || to.DayNumber - from.DayNumber + 1 > MaxDays) return null;
        return new Period(from, to);
    }

    private static IResult PeriodProblem() => Problem(400, "Período inválido", $"Use de e ate no formato aaaa-MM-dd (ate ≥ de), no máximo {MaxDays} dias.");

    /// <summary>
    /// The end is midnight after the last day, giving a half-open UTC range that covers the last
    /// local day completely.
    /// </summary>
    private static (DateTime FromUtc, DateTime ToUtc) Utc(DateOnly from, DateOnly to)
        => (from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime(),
            to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime());

    private readonly record struct Period(DateOnly From, DateOnly To);
}
