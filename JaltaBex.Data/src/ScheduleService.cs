using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>
/// Horários (ScheduleItems) e Resultados (AuditResult). Usado pelo Agendador, pelos workers (runner,
/// transcrição, retenção) e pelas telas Resultados/Dashboard/Relatórios.
/// </summary>
public class ScheduleService
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;

    public ScheduleService(IDbContextFactory<AuditorDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>Horários ou resultados mudaram — o runner reprograma, as telas se atualizam.</summary>
    public event EventHandler? Changed;

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    // ---- Horários ----

    /// <summary>Cria um horário por instante (ignora duplicatas exatas de spot+instante).</summary>
    public async Task<ScheduleAddResult> AddAsync(int spotId, IReadOnlyCollection<DateTime> localTimes,
        int toleranceSeconds, ScheduleSource source, int? importBatchId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var result = await AddCoreAsync(db, spotId, localTimes, toleranceSeconds, source, importBatchId, ct);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
        return result;
    }

    /// <summary>
    /// Como <see cref="AddAsync"/> mas sem SaveChanges e sem Changed — pro import de agendamento,
    /// que grava Spots e Horários no mesmo SaveChanges (atômico) dentro do contexto dele.
    /// </summary>
    public static async Task<ScheduleAddResult> AddCoreAsync(AuditorDbContext db, int spotId,
        IReadOnlyCollection<DateTime> localTimes, int toleranceSeconds, ScheduleSource source,
        int? importBatchId, CancellationToken ct)
    {
        if (localTimes.Count == 0)
            throw new ArgumentException("Informe pelo menos um horário.");
        // The tolerance is kept within 0..3600 seconds, at most one hour either side of the
        // instant.
        if (toleranceSeconds is < 0 or > 3600)
            throw new ArgumentException("A tolerância deve ficar entre 0 e 3600 segundos.");

        // The input is read from the spot and copied onto each item. The nullable projection tells
        // a missing spot (null) apart from a real AudioInputId. A missing spot throws before
        // anything is added to the context.
        var spotInputId = await db.Spots.Where(x => x.Id == spotId).Select(x => (int?)x.AudioInputId).FirstOrDefaultAsync(ct);
        if (spotInputId is not { } inputId)
            throw new ArgumentException("Spot não encontrado.");

        // Unspecified times are taken as local wall-clock times, the same as Local ones.
        // Everything is compared and stored in UTC. Distinct then drops repeats in the input
        // before the duplicate check, so two equal times in one call produce one item and count as
        // one duplicate against the database, not two.
        var times = localTimes.Select(t => t.Kind == DateTimeKind.Utc ? t : t.Kind == DateTimeKind.Local ? t.ToUniversalTime()
            : DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime()).Distinct().ToList();

        var min = times.Min();
        var max = times.Max();
        // O que já está no banco nessa janela + o que está pendente de salvar no contexto.
        var existing = (await db.ScheduleItems
            .Where(x => x.SpotId == spotId && x.ScheduledUtc >= min && x.ScheduledUtc <= max)
            .Select(x => x.ScheduledUtc).ToListAsync(ct)).ToHashSet();
        // Items added to this context but not yet saved are also counted. Without them,
        // AddCoreAsync called twice in one import context for the same spot would queue the same
        // instant twice. Only Added entries with this spotId are taken, and they are not limited
        // to min..max, which costs nothing because the set is only used for lookups.
        existing.UnionWith(db.ChangeTracker.Entries<ScheduleItem>()
            .Where(e => e.State == EntityState.Added && e.Entity.SpotId == spotId).Select(e => e.Entity.ScheduledUtc));

        int added = 0, duplicates = 0;
        foreach (var t in times)
        {
            // HashSet.Add returns false when the instant is already present, which marks it as a
            // duplicate. It also records the new instant, so later entries in the same loop are
            // checked against it.
            if (!existing.Add(t)) { duplicates++; continue; }
            db.ScheduleItems.Add(new ScheduleItem
            {
                SpotId = spotId,
                AudioInputId = inputId,
                ScheduledUtc = t,
                ToleranceSeconds = toleranceSeconds,
                Source = source,
                ImportBatchId = importBatchId
            });
            added++;
        }
        return new ScheduleAddResult(added, duplicates);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // An item that already has an AuditResult is refused. Only unaudited items reach the bulk
        // delete. An id that does not exist deletes nothing, but Changed is still raised.
        var audited = await db.AuditResults.AnyAsync(x => x.ScheduleItemId == id, ct);
        if (audited)
            throw new InvalidOperationException("Este horário já foi auditado e não pode ser removido.");
        await db.ScheduleItems.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
        NotifyChanged();
    }

    /// <summary>
    /// Apaga os horários "puros" de um spot num dia (dia local): sem nenhum Resultado — pendentes e os
    /// marcados como OFF air. Preserva os que têm Resultado. Retorna (removidos, preservados com Resultado).
    /// </summary>
    public async Task<ScheduleDeleteResult> DeleteSpotDayAsync(int spotId, DateOnly localDay, CancellationToken ct = default)
    {
        // The local day is turned into a half-open UTC range [start, end). On a day when the clock
        // shifts, that range is 23 or 25 hours long rather than 24.
        var start = localDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var end = localDay.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var day = db.ScheduleItems.Where(x => x.SpotId == spotId && x.ScheduledUtc >= start && x.ScheduledUtc < end);
        // The kept rows are counted before the delete runs, and the delete only removes rows
        // without a Result, so the two counts do not overlap. The two statements run separately,
        // not in one transaction.
        var kept = await day.CountAsync(x => x.Result != null, ct);
        // ExecuteDeleteAsync runs straight against the database, skipping the change tracker and
        // SaveChanges. This is why no SaveChanges call follows.
        var removed = await day.Where(x => x.Result == null).ExecuteDeleteAsync(ct);
        // Listeners are only notified when at least one row was removed.
        if (removed > 0) NotifyChanged();
        return new ScheduleDeleteResult(removed, kept);
    }

    /// <summary>Horários de um dia local, todas entradas ou uma entrada, com resultado.</summary>
    public async Task<List<ScheduleItem>> GetDayAsync(DateOnly localDay, int? inputId = null, CancellationToken ct = default)
    {
        var start = localDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var end = localDay.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .Where(x => x.ScheduledUtc >= start && x.ScheduledUtc < end && (inputId == null || x.AudioInputId == inputId))
            .OrderBy(x => x.ScheduledUtc).ThenBy(x => x.AudioInputId).ToListAsync(ct);
    }

    /// <summary>
    /// Horários com resultado num intervalo UTC [fromUtc, toUtc) — base dos Relatórios.
    /// Inclui o resultado da auditoria e dados de spot/entrada/canal.
    /// </summary>
    public async Task<List<ScheduleItem>> GetRangeAsync(DateTime fromUtc, DateTime toUtc, int? inputId = null,
        int take = 20000, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .Where(x => x.ScheduledUtc >= fromUtc && x.ScheduledUtc < toUtc && (inputId == null || x.AudioInputId == inputId))
            .OrderBy(x => x.ScheduledUtc).ThenBy(x => x.AudioInputId)
            .Take(take).ToListAsync(ct);
    }

    /// <summary>Próximos horários de um spot a partir de um instante UTC.</summary>
    public async Task<List<ScheduleItem>> GetForSpotAsync(int spotId, DateTime fromUtc, int take = 200, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .Where(x => x.SpotId == spotId && x.ScheduledUtc >= fromUtc)
            .OrderBy(x => x.ScheduledUtc).Take(take).ToListAsync(ct);
    }

    /// <summary>Pendentes com janela que já passou — o runner recapitula ao subir.</summary>
    public async Task<List<ScheduleItem>> GetPendingBeforeAsync(DateTime utc, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource)
            .Where(x => x.Result == null && x.ScheduledUtc <= utc && x.Source != ScheduleSource.Open)
            .OrderBy(x => x.ScheduledUtc).ToListAsync(ct);
    }

    // ---- Resultados ----

    public async Task SaveResultAsync(AuditResult result, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.AuditResults.Add(result);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
    }

    /// <summary>Resultados (com horário agendado) num intervalo, conforme filtro.</summary>
    public async Task<List<ScheduleItem>> GetResultsAsync(ResultFilter filter, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var q = db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .Where(x => x.Result != null && x.ScheduledUtc >= filter.FromUtc && x.ScheduledUtc < filter.ToUtc);
        if (filter.InputId is { } inputId) q = q.Where(x => x.AudioInputId == inputId);
        // A null or empty Advertiser means no filter by advertiser. GetSpotOptionsAsync, in
        // contrast, only treats null that way.
        if (!string.IsNullOrEmpty(filter.Advertiser)) q = q.Where(x => x.Spot.Advertiser == filter.Advertiser);
        // statuses and spotIds are only applied when they hold at least one entry. Both null and
        // empty mean "all".
        if (filter.Statuses is { Count: > 0 } statuses) q = q.Where(x => statuses.Contains(x.Result!.Status));
        if (filter.SpotIds is { Count: > 0 } spotIds) q = q.Where(x => spotIds.Contains(x.SpotId));
        return await q.OrderBy(x => x.ScheduledUtc).ThenBy(x => x.AudioInputId).ToListAsync(ct);
    }

    /// <summary>Últimos N resultados (Dashboard "auditados agora").</summary>
    public async Task<List<ScheduleItem>> GetRecentResultsAsync(int take, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .Where(x => x.Result != null)
            .OrderByDescending(x => x.Result!.AuditedUtc).Take(take).ToListAsync(ct);
    }

    /// <summary>Anunciantes (marcas) distintos com spots cadastrados — filtro dos Resultados/Relatórios.</summary>
    public async Task<List<string>> GetAdvertisersAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Spots with an empty Advertiser are left out of the list of choices.
        return await db.Spots.Where(s => s.Advertiser != "").Select(s => s.Advertiser)
            .Distinct().OrderBy(a => a).ToListAsync(ct);
    }

    /// <summary>
    /// Spots cadastrados (filtráveis por entrada e/ou anunciante) pro filtro "Resultados" da tela
    /// de Relatórios.
    /// </summary>
    public async Task<List<SpotOption>> GetSpotOptionsAsync(int? inputId = null, string? advertiser = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Spots.AsNoTracking()
            .Where(s => (inputId == null || s.AudioInputId == inputId)
                        && (advertiser == null || s.Advertiser == advertiser))
            .OrderBy(s => s.Advertiser).ThenBy(s => s.Name).ThenBy(s => s.AudioInput.Name)
            .Select(s => new SpotOption(s.Id, s.Name, s.Code, s.Advertiser, s.AudioInput.Name))
            .ToListAsync(ct);
    }

    /// <summary>Item com o resultado (pra reprodução do clipe e retranscrição).</summary>
    public async Task<ScheduleItem?> GetItemAsync(long id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.ScheduleItems.AsNoTracking()
            .Include(x => x.Spot).Include(x => x.AudioInput).ThenInclude(i => i.StreamSource).Include(x => x.Result)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>Salva o texto de uma transcrição (só o campo — não toca nos outros campos do resultado).</summary>
    public async Task SaveTranscriptAsync(long resultId, string transcript, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The update is done in one statement, so only Transcript and TranscribedUtc change.
        // Status and the other fields of a result written at the same moment are not overwritten.
        // A resultId with no row updates nothing, but Changed is still raised.
        await db.AuditResults.Where(r => r.Id == resultId).ExecuteUpdateAsync(u => u
            .SetProperty(r => r.Transcript, transcript)
            .SetProperty(r => r.TranscribedUtc, DateTime.UtcNow), ct);
        NotifyChanged();
    }

    /// <summary>
    /// Apaga o Resultado de uma janela pra ela voltar a ser auditada pelo runner (auditar de novo).
    /// Só pode em resultados de falha (Erro/Sem gravação).
    /// </summary>
    public async Task ResetResultAsync(long scheduleItemId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var result = await db.AuditResults.FirstOrDefaultAsync(r => r.ScheduleItemId == scheduleItemId, ct);
        // When there is no result, the call returns without doing anything and raises no Changed.
        if (result is null) return;
        // Only Error and NoRecording results can be removed. Once removed, the item has Result == null
        // again, so GetPendingBeforeAsync will pick it up for a new audit.
        if (result.Status is not (AuditStatus.Error or AuditStatus.NoRecording))
            throw new InvalidOperationException("Só resultados com erro ou sem gravação podem ser auditados de novo.");
        db.AuditResults.Remove(result);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
    }
}
