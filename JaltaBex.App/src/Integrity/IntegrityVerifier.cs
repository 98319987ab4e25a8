/*
 * Checks one input's recordings over a UTC range in three passes. The first recomputes each sealed
 * audio minute's chain link and file hash, and the second does the same for video through
 * VerifyVideoAsync. The third rebuilds each local day's root across all inputs and compares it
 * with the stored anchor, its signed receipt, the server's copy and an optional timestamp. Each
 * chain is seeded with the hash of the last sealed segment before the range, so a range that
 * starts mid-chain still verifies. Problems go through one capped callback and remarks into a
 * notes list, and both are returned in an IntegrityReport.
 */
using System.Globalization;
using System.Security.Cryptography;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Core.Licensing;
using JaltaBex.Data;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.App.Integrity;

/// <summary>
/// Checagem independente da cadeia de integridade do PERÍODO: cada minuto lacrado, na ordem, e cada
/// dia contra a âncora registrada no servidor.
///
/// <para>
/// Este verificador é fim a fim: a corrente certificada garante que nenhum minuto foi alterado,
/// incluído, apagado ou reordenado depois de lacrado; a raiz diária, que nenhum dia lacrado foi
/// alterado depois do fechamento. O recibo da âncora é conferido pela chave pública embarcada e,
/// depois do envio, também com o servidor.
/// </para>
/// </summary>
public sealed class IntegrityVerifier
{
    /// <summary>
    /// Caps the problem list so a badly damaged range cannot produce an unbounded report. Once 200
    /// problems are kept, later ones are dropped, but all counters keep counting.
    /// </summary>
    private const int MaxProblems = 200;

    private readonly IDbContextFactory<AuditorDbContext> dbFactory;
    private readonly SettingsService settings;
    private readonly IntegrityAnchorService anchors;

    public IntegrityVerifier(IDbContextFactory<AuditorDbContext> dbFactory, SettingsService settings, IntegrityAnchorService anchors)
    {
        this.dbFactory = dbFactory;
        this.settings = settings;
        this.anchors = anchors;
    }

    /// <summary>
    /// A segment is included when it overlaps the range (StartUtc &lt; toUtc and EndUtc &gt;
    /// fromUtc), so minutes cut by either bound are checked whole. Progress climbs to 0.9 during
    /// the audio scan, and nothing more is reported until the final 1.0.
    /// </summary>
    public async Task<IntegrityReport> VerifyAsync(int inputId, DateTime fromUtc, DateTime toUtc, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        const double scanShare = 0.9;
        JaltaBex.Core.Entities.AppSettings appSettings = await this.settings.GetAsync(ct);
        string root = appSettings.RecordingsRoot;
        List<string> problems = new List<string>();
        List<string> notes = new List<string>();
        // Receipts are renewed before the context is opened and before any anchor is read.
        await this.anchors.RenewReceiptsAsync(ct);
        await using AuditorDbContext db = await this.dbFactory.CreateDbContextAsync(ct);
        // The Id tie-break fixes the order of segments with equal starts; the predecessor query
        // below uses the same (StartUtc, Id) order, so the chain is walked consistently.
        List<Segment> segments = await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.StartUtc < toUtc && s.EndUtc > fromUtc)
            .OrderBy(s => s.StartUtc).ThenBy(s => s.Id).ToListAsync(ct);
        Segment? first = segments.FirstOrDefault(s => s.ChainHash != null);
        // Seeds the chain with the nearest sealed segment before the first sealed one in range,
        // searched over the whole input rather than the range. It stays null when nothing precedes
        // it or nothing in range is sealed.
        string? previous = first == null ? null : await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.ChainHash != null && (s.StartUtc < first.StartUtc || (s.StartUtc == first.StartUtc && s.Id < first.Id)))
            .OrderByDescending(s => s.StartUtc).ThenByDescending(s => s.Id).Select(s => s.ChainHash).FirstOrDefaultAsync(ct);
        int sealedCount = 0;
        int unsealed = 0;
        int filesChecked = 0;
        int expired = 0;
        int done = 0;
        // Shared with VerifyVideoAsync, so the MaxProblems cap applies to audio, video and day
        // problems together.
        void Problem(string text)
        {
            if (problems.Count < MaxProblems)
                problems.Add(text);
        }
        // Runs the synchronous file hashing on a thread-pool thread; cancellation is checked once
        // per segment.
        await Task.Run(() =>
        {
            foreach (Segment segment in segments)
            {
                ct.ThrowIfCancellationRequested();
                if (progress != null)
                {
                    // Example: with 100 segments, the 50th reports 0.9 * 50 / 100 = 0.45.
                    progress.Report(segments.Count == 0 ? 1 : scanShare * (++done) / segments.Count);
                }
                string label = segment.StartUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                // Unsealed minutes are skipped without touching previous, so the next sealed
                // minute is chained on the last sealed one.
                if (segment.Sha256 == null || segment.ChainHash == null)
                {
                    unsealed++;
                    continue;
                }
                sealedCount++;
                if (Seal.Chain(previous, segment.AudioInputId, segment.StartUtc, segment.EndUtc, segment.RelativePath, segment.Sha256) != segment.ChainHash)
                    Problem(label + ": registro do minuto alterado (a corrente não confere).");
                // Advances to the stored hash even after a mismatch, so one altered record gives
                // one problem instead of failing every later link.
                previous = segment.ChainHash;
                // Minutes no longer Available still have their chain link verified, but no file is
                // expected on disk.
                if (segment.Status != SegmentStatus.Available)
                {
                    expired++;
                    continue;
                }
                string path = Path.Combine(root, segment.RelativePath);
                if (!File.Exists(path))
                {
                    Problem(label + ": arquivo de gravação não encontrado (" + segment.RelativePath + ").");
                    continue;
                }
                filesChecked++;
                try
                {
                    // Only IOException is caught; other exceptions from reading the file propagate
                    // out of VerifyAsync.
                    if (Seal.FileSha256(path) != segment.Sha256)
                        Problem(label + ": arquivo de gravação ALTERADO depois de gravado (" + segment.RelativePath + ").");
                }
                catch (IOException ex)
                {
                    Problem(label + ": não foi possível ler o arquivo (" + ex.Message + ").");
                }
            }
        }, ct);
        await VerifyVideoAsync(db, root, inputId, fromUtc, toUtc, Problem, notes, ct);
        int daysAnchored = 0;
        int daysPending = 0;
        int stampFailures = 0;
        List<(DateOnly Day, string Authority, DateTime StampedUtc)> stamped = new List<(DateOnly, string, DateTime)>();
        List<(DateOnly Day, DateTime At)> late = new List<(DateOnly, DateTime)>();
        string? lastError = null;
        // Video start times are included so that a day holding only sealed video is still checked
        // against its anchor.
        List<DateTime> videoStarts = await db.VideoSegments.AsNoTracking()
            .Where(v => v.AudioInputId == inputId && v.ChainHash != null && v.StartUtc < toUtc && v.EndUtc > fromUtc)
            .Select(v => v.StartUtc).ToListAsync(ct);
        // Days are taken from the local date of each sealed start, so a minute starting at 23:59
        // local belongs to that date even if it ends after midnight.
        List<DateOnly> days = (from t in segments.Where((Segment s) => s.ChainHash != null).Select((Segment s) => s.StartUtc).Concat(videoStarts)
            select DateOnly.FromDateTime(t.ToLocalTime())).Distinct().OrderBy((DateOnly d) => d).ToList();
        using ECDsa verifier = LicenseKeys.CreateVerifier();
        foreach (DateOnly day in days)
        {
            // With no local anchor the day counts as pending; if the server still has a root for
            // it, the local record was removed, which is reported as a problem.
            IntegrityAnchor? anchor = await db.IntegrityAnchors.AsNoTracking().FirstOrDefaultAsync((IntegrityAnchor a) => a.Day == day, ct);
            if (anchor == null)
            {
                daysPending++;
                IntegrityAnchorService.ServerAnchor? missing = await this.anchors.LookupAsync(day, ct);
                if (missing != null)
                    Problem($"{day:dd/MM/yyyy}: a âncora local do dia sumiu, mas o servidor tem a raiz registrada em {missing.ReceivedUtc} (registro apagado?).");
                continue;
            }
            // Day bounds are local midnights converted to UTC, matching the local dates used to
            // build the day list.
            DateTime dayStart = IntegrityAnchorService.LocalMidnightUtc(day);
            DateTime dayEnd = IntegrityAnchorService.LocalMidnightUtc(day.AddDays(1));
            // Not filtered by inputId or the requested range, because the day root covers every
            // input for the whole day. Only minutes starting before the anchor was created count,
            // which is the set the root was built from.
            var audioRows = await db.Segments.AsNoTracking()
                .Where((Segment s) => s.ChainHash != null && s.StartUtc >= dayStart && s.StartUtc < dayEnd && s.StartUtc < anchor.CreatedUtc)
                .OrderBy((Segment s) => s.StartUtc).ThenBy((Segment s) => s.Id).Select((Segment s) => new
                {
                    s.AudioInputId,
                    ChainHash = s.ChainHash!,
                    Folder = s.AudioInput!.FolderName
                })
                .ToListAsync(ct);
            // One seal per input, holding its minute count and the chain hash of its last minute
            // in (StartUtc, Id) order, with the folder taken from that last row.
            List<DayInputSeal> audioSeals = audioRows.GroupBy(s => s.AudioInputId).Select(g => new DayInputSeal(g.Key, g.Last().Folder, g.Count(), g.Last().ChainHash)).ToList();
            // Reconciled with the inputs listed in anchor.Detail. The entries returned in
            // deletedAudio are only mentioned in a note when the root still matches.
            List<DayInputSeal> audio = SealDays.WithDeletedInputs(audioSeals, anchor.Detail, out IReadOnlyList<DayInputSeal> deletedAudio);
            var videoRows = await db.VideoSegments.AsNoTracking()
                .Where((VideoSegment v) => v.ChainHash != null && v.StartUtc >= dayStart && v.StartUtc < dayEnd && v.StartUtc < anchor.CreatedUtc)
                .OrderBy((VideoSegment v) => v.StartUtc).ThenBy((VideoSegment v) => v.Id).Select((VideoSegment v) => new
                {
                    v.AudioInputId,
                    ChainHash = v.ChainHash!,
                    Folder = v.AudioInput!.FolderName
                })
                .ToListAsync(ct);
            // Video gets the same reconciliation, but its deleted inputs are not reported.
            List<DayInputSeal> video = SealDays.WithDeletedVideoInputs(videoRows.GroupBy(v => v.AudioInputId).Select(g => new DayInputSeal(g.Key, g.Last().Folder, g.Count(), g.Last().ChainHash)).ToList(), anchor.Detail, out IReadOnlyList<DayInputSeal> _);
            if (Seal.DayRoot(day, audio, video) != anchor.Root)
            {
                Problem($"{day:dd/MM/yyyy}: o registro do dia não confere com a raiz ancorada (minutos alterados, incluídos ou apagados).");
            }
            else if (deletedAudio.Count > 0)
            {
                notes.Add($"{day:dd/MM/yyyy}: {string.Join(", ", deletedAudio.Select((DayInputSeal d) => d.Folder))} foi excluída depois do registro do dia; a raiz foi conferida com a linha registrada.");
            }
            // A day without receipt or server time also counts as pending. lastError ends up
            // holding the error of the latest such day that has one, since days are visited in
            // ascending order.
            if (anchor.Receipt == null || anchor.ServerReceivedUtc == null)
            {
                daysPending++;
                if (anchor.LastError != null)
                    lastError = anchor.LastError;
                continue;
            }
            // The receipt binds machine code, day, root and server time under the embedded public
            // key, so editing any of them locally makes this check fail.
            if (!Seal.VerifyReceipt(verifier, this.anchors.MachineCode, day, anchor.Root, anchor.ServerReceivedUtc, anchor.Receipt))
                Problem($"{day:dd/MM/yyyy}: o recibo da âncora não confere (âncora local alterada).");
            // When the lookup returns null, no server comparison is made for the day.
            IntegrityAnchorService.ServerAnchor? server = await this.anchors.LookupAsync(day, ct);
            if (server != null)
            {
                if (server.Root != anchor.Root)
                    Problem($"{day:dd/MM/yyyy}: a raiz local é diferente da registrada no servidor em {server.ReceivedUtc}.");
                if (server.Divergent)
                    Problem($"{day:dd/MM/yyyy}: o servidor recebeu mais de uma raiz para este dia.");
            }
            // Counts every day that has a receipt, including days whose receipt or root failed
            // above.
            daysAnchored++;
            // A server time that does not parse is simply not flagged as late.
            if (DateTime.TryParse(anchor.ServerReceivedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime receivedUtc) && receivedUtc - dayEnd > Seal.LateRegistration)
                late.Add((Day: day, At: receivedUtc));
            string? timestamp = anchor.Timestamp;
            if (timestamp != null)
            {
                // Failed stamps are counted separately so they are not reported again as
                // unstamped.
                TimestampCheck check = AnchorTimestamp.Verify(timestamp, anchor.Root);
                if (!check.Valid)
                {
                    stampFailures++;
                    Problem($"{day:dd/MM/yyyy}: o carimbo de tempo não confere ({check.Problem}).");
                }
                else
                {
                    // A missing authority becomes an empty string, which is left out of the
                    // authority list below.
                    stamped.Add((Day: day, Authority: anchor.TimestampAuthority ?? "", StampedUtc: check.IssuedUtc!.Value));
                }
            }
        }
        progress?.Report(1.0);
        if (stamped.Count > 0)
        {
            // A stamp counts as late when issued after local midnight two days after the day.
            // Example: for 10/03 the limit is 12/03 00:00, so the following day still counts as in
            // time.
            int stampedLate = stamped.Count((s) => s.StampedUtc > IntegrityAnchorService.LocalMidnightUtc(s.Day.AddDays(2)));
            string authorities = string.Join(", ", stamped.Select((s) => s.Authority).Where((string a) => a != "").Distinct());
            // Up to three stamped days are listed one by one; beyond that a summary gives the
            // count, the authorities and how many were stamped late.
            notes.Add((stamped.Count <= 3) ? ("Carimbo de tempo independente: " + string.Join("; ", stamped.Select((s) => $"{s.Day:dd/MM/yyyy} por {s.Authority} em {s.StampedUtc.ToLocalTime():dd/MM/yyyy HH:mm}" + ((s.StampedUtc > IntegrityAnchorService.LocalMidnightUtc(s.Day.AddDays(2))) ? " (depois da gravação)" : ""))) + ".") : $"Carimbo de tempo independente: {stamped.Count} dia(s), por {authorities}" + ((stampedLate <= 0) ? "." : $"; {stampedLate} carimbado(s) depois da gravação (provam a raiz a partir da hora do carimbo)."));
        }
        if (late.Count > 0)
        {
            // Lists at most five late days and appends how many more there are.
            notes.Add($"Registro tardio (mais de {Seal.LateRegistration.TotalHours} h depois do fim do dia): " + string.Join("; ", from l in late.Take(5)
                select $"{l.Day:dd/MM/yyyy} registrado em {l.At.ToLocalTime():dd/MM/yyyy HH:mm}") + ((late.Count > 5) ? $" e mais {late.Count - 5} dia(s)" : "") + ". Esses dias provam o conteúdo a partir do registro, não o horário da gravação (o PC ficou sem internet ou desligado).");
        }
        // The pending note appears only when some pending day recorded an error.
        if (daysPending > 0 && lastError != null)
            notes.Add($"{daysPending} dia(s) ainda não registrado(s) no servidor. Último motivo: {lastError}");
        string? registrationProblem = this.anchors.RegistrationProblem;
        if (registrationProblem != null)
            notes.Add(registrationProblem);
        // Example: 5 anchored days with 3 valid stamps and 1 failed stamp leave 1 day that has no
        // timestamp.
        int unstamped = daysAnchored - stamped.Count - stampFailures;
        if (unstamped > 0)
            notes.Add($"{unstamped} dia(s) ainda sem carimbo de tempo (é pedido automaticamente).");
        return new IntegrityReport(segments.Count, sealedCount, unsealed, filesChecked, expired, daysAnchored, daysPending, problems, notes)
        {
            DaysStamped = stamped.Count
        };
    }

    /// <summary>
    /// Mirrors the audio scan with Seal.VideoChain and its own chain seed. It adds nothing, not
    /// even a note, when no video overlaps the range, and it does not count unsealed video.
    /// </summary>
    public static async Task VerifyVideoAsync(AuditorDbContext db, string root, int inputId, DateTime fromUtc, DateTime toUtc, Action<string> problem, List<string> notes, CancellationToken ct)
    {
        List<VideoSegment> videos = await db.VideoSegments.AsNoTracking().Where((VideoSegment v) => v.AudioInputId == inputId && v.StartUtc < toUtc && v.EndUtc > fromUtc).OrderBy((VideoSegment v) => v.StartUtc).ThenBy((VideoSegment v) => v.Id)
            .ToListAsync(ct);
        if (videos.Count == 0)
            return;
        VideoSegment? first = videos.FirstOrDefault((VideoSegment v) => v.ChainHash != null);
        // Same predecessor search as for audio, over sealed video of this input before the first
        // sealed video in range.
        string? previous = ((first != null) ? (await db.VideoSegments.AsNoTracking().Where((VideoSegment v) => v.AudioInputId == inputId && v.ChainHash != null && (v.StartUtc < first!.StartUtc || (v.StartUtc == first!.StartUtc && v.Id < first!.Id))).OrderByDescending((VideoSegment v) => v.StartUtc).ThenByDescending((VideoSegment v) => v.Id).Select((VideoSegment v) => v.ChainHash)
            .FirstOrDefaultAsync(ct)) : null);
        int filesChecked = 0;
        int expired = 0;
        int sealedCount = 0;
        await Task.Run(delegate
        {
            foreach (VideoSegment current in videos)
            {
                ct.ThrowIfCancellationRequested();
                // Unsealed video is skipped silently and leaves previous unchanged.
                if (current.Sha256 != null && current.ChainHash != null)
                {
                    sealedCount++;
                    string label = current.StartUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                    if (Seal.VideoChain(previous, current.AudioInputId, current.StartUtc, current.EndUtc, current.RelativePath, current.Sha256) != current.ChainHash)
                    {
                        problem(label + ": registro do vídeo alterado (a corrente do vídeo não confere).");
                    }
                    // Advances even after a mismatch, so a single altered record does not break
                    // every later link.
                    previous = current.ChainHash;
                    // Video removed by retention still has its record verified, which the note
                    // below states.
                    if (current.Status != SegmentStatus.Available)
                    {
                        expired++;
                        continue;
                    }
                    string path = Path.Combine(root, current.RelativePath);
                    if (!File.Exists(path))
                    {
                        problem(label + ": arquivo de vídeo não encontrado (" + current.RelativePath + ").");
                        continue;
                    }
                    filesChecked++;
                    try
                    {
                        if (Seal.FileSha256(path) != current.Sha256)
                        {
                            problem(label + ": arquivo de vídeo ALTERADO depois de gravado (" + current.RelativePath + ").");
                        }
                    }
                    catch (IOException ex)
                    {
                        problem(label + ": não foi possível ler o vídeo (" + ex.Message + ").");
                    }
                }
            }
        }, ct);
        // Written after the scan for every non-empty range; the expired count is mentioned only
        // when above zero.
        notes.Add($"Vídeo: {sealedCount} minuto(s) lacrado(s), {filesChecked} arquivo(s) conferido(s)" + ((expired > 0) ? $", {expired} já apagado(s) pela retenção do vídeo (registro conferido)." : "."));
    }
}
