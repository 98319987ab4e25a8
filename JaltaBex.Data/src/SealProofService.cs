using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using Microsoft.EntityFrameworkCore;


namespace JaltaBex.Data;


/// <summary>Monta a prova pública dos minutos selados de uma fonte e do dia.</summary>
public sealed class SealProofService
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly JaltaBex.Core.Integrity.ISealIdentity _identity;


    public SealProofService(IDbContextFactory<AuditorDbContext> dbFactory,
                            JaltaBex.Core.Integrity.ISealIdentity identity)
    {
        _dbFactory = dbFactory;
        _identity = identity;
    }


    /// <summary>Identificador público deste computador.</summary>
    public string PublicId => _identity.PublicId;


    /// <summary>
    /// Margem após o fim do dia para considerar o dia fechado: só então a prova pode assinar o dia inteiro.
    /// </summary>
    public static readonly TimeSpan CloseDelay = TimeSpan.FromMinutes(3);


    /// <summary>
    /// A day counts as closed only once the local midnight that ends it plus CloseDelay has passed;
    /// for a day ending at 03:00 UTC, it is closed from 03:03 UTC.
    /// </summary>
    public static bool IsClosed(DateOnly day, DateTime nowUtc) => nowUtc >= SealDays.LocalMidnightUtc(day.AddDays(1)) + CloseDelay;


    /// <summary>
    /// Os minutos selados e finalizados da fonte que cobrem o intervalo indicado, em ordem de início.
    /// </summary>
    public async Task<List<SealedMinute>> CoveringAsync(int inputId, DateTime fromUtc, DateTime toUtc,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The range test is an overlap, not containment, so a minute that starts before fromUtc or
        // ends after toUtc is still returned.
        return await db.Segments
            .AsNoTracking()
            .Where(s => s.AudioInputId == inputId
                        && s.ChainHash != null && s.Sha256 != null
                        && s.Status == SegmentStatus.Available
                        && s.EndUtc > fromUtc && s.StartUtc < toUtc)
            .OrderBy(s => s.StartUtc).ThenBy(s => s.Id)
            .Select(s => new SealedMinute(s.Id, s.AudioInputId, s.AudioInput.FolderName, s.StartUtc, s.EndUtc,
                                          s.RelativePath, s.Sha256, s.ChainHash))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Carrega a prova pública do dia de uma fonte: os minutos daquele dia dela, o elo anterior ao primeiro deles,
    /// as demais fontes de áudio do dia e as fontes de vídeo.
    /// Nulo quando o dia dela ainda não tem minuto selado.
    /// </summary>
    public async Task<DayProof?> BuildDayAsync(int inputId, string inputName, DateOnly day, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var all = await SealDays.LoadAsync(db, SealDays.LocalMidnightUtc(day), SealDays.LocalMidnightUtc(day.AddDays(1)), ct);
        var own = all.Where(m => m.InputId == inputId).ToList();
        // A source with no sealed minute on that day yields no proof, even when other sources
        // recorded.
        if (own.Count == 0) return null;

        var first = own[0];
        // The link before the first minute is the latest chained segment of the same source that
        // sorts before it by start time, with Id breaking ties, matching the order used for the
        // minutes themselves.
        var previous = await db.Segments.AsNoTracking()
            .Where(s => s.AudioInputId == inputId && s.ChainHash != null
                        && (s.StartUtc < first.StartUtc || (s.StartUtc == first.StartUtc && s.Id < first.Id)))
            .OrderByDescending(s => s.StartUtc).ThenByDescending(s => s.Id)
            .Select(s => s.ChainHash)
            .FirstOrDefaultAsync(ct);

        var anchorDetail = await db.IntegrityAnchors.AsNoTracking()
            .Where(a => a.Day == day).Select(a => a.Detail).FirstOrDefaultAsync(ct);
        // Inputs recorded in the day's anchor detail are merged back in, so a source deleted later
        // still appears among the other sources; the requested source is filtered out again after
        // the merge.
        var others = SealDays.WithDeletedInputs(SealDays.Inputs(all.Where(m => m.InputId != inputId)),
                                                anchorDetail, out _)
            .Where(i => i.InputId != inputId)
            .Select(i => new DayProofInput(i.InputId, i.Folder, i.Minutes, i.LastChain))
            .ToList();

        var video = SealDays.WithDeletedVideoInputs(
            SealDays.Inputs(await SealDays.LoadVideoAsync(db, SealDays.LocalMidnightUtc(day), SealDays.LocalMidnightUtc(day.AddDays(1)), ct)),
            anchorDetail, out _);
        var videoInputs = video.Select(i => new DayProofInput(i.InputId, i.Folder, i.Minutes, i.LastChain)).ToList();

        // The proof format number is 2 only when there is video; otherwise it is 1 and the video
        // list is null rather than empty.
        return new DayProof(
            videoInputs.Count > 0 ? 2 : 1,
            _identity.PublicId,
            inputName,
            day.ToString("yyyy-MM-dd"),
            inputId,
            own[^1].Folder,
            previous ?? Seal.Genesis,
            own.Select(m => new DayProofMinute(
                m.StartUtc.Ticks.ToString(), m.EndUtc.Ticks.ToString(),
                m.Path.Replace('\\', '/'), m.Sha256, m.Chain)).ToList(),
            others,
            videoInputs.Count > 0 ? videoInputs : null);
    }
}
