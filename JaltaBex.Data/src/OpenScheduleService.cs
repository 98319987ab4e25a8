using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>
/// Períodos de problema informados pelo usuário para um Spot: as datas e, opcionalmente,
/// a janela do dia e os minutos esperados por dia.
/// </summary>
public class OpenScheduleService
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;
    private readonly ScheduleService _schedule;

    public OpenScheduleService(IDbContextFactory<AuditorDbContext> dbFactory,
        ScheduleService schedule)
    {
        _dbFactory = dbFactory;
        _schedule = schedule;
    }

    /// <param name="windowStart">Hora do dia em que o Spot deveria estar no ar (opcional).</param>
    /// <param name="windowEnd">Hora do dia em que ele deixaria de estar no ar (opcional).</param>
    /// <param name="minPerDay">Minutos esperados por dia (opcional).</param>
    public async Task<OpenSchedule> AddAsync(int spotId, DateOnly from, DateOnly to,
        TimeOnly? windowStart, TimeOnly? windowEnd, int? minPerDay, CancellationToken ct = default)
    {
        // Validation runs before opening the context, so bad input never touches the database.
        Validate(from, to, windowStart, windowEnd, minPerDay);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Checked explicitly so a missing Spot gives a readable message instead of a foreign key
        // error on save.
        if (!await db.Spots.AnyAsync(s => s.Id == spotId, ct))
            throw new ArgumentException("Spot não encontrado.");
        var open = new OpenSchedule
        {
            SpotId = spotId, FromDate = from, ToDate = to,
            WindowStart = windowStart, WindowEnd = windowEnd, MinPerDay = minPerDay
        };
        db.OpenSchedules.Add(open);
        await db.SaveChangesAsync(ct);
        // Only runs after a successful save; if SaveChanges throws, listeners are not told.
        _schedule.NotifyChanged();
        return open;
    }

    public Task<OpenSchedule> AddAsync(int spotId, OpenPeriod p, CancellationToken ct = default)
        => AddAsync(spotId, p.From, p.To, p.WindowStart, p.WindowEnd, p.MinPerDay, ct);

    public static void Validate(DateOnly from, DateOnly to, TimeOnly? windowStart,
        TimeOnly? windowEnd, int? minPerDay)
        => OpenScheduleForm.Validate(from, to, windowStart, windowEnd, minPerDay);

    public async Task<List<OpenSchedule>> GetForSpotAsync(int spotId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.OpenSchedules.AsNoTracking().Where(o => o.SpotId == spotId)
            .OrderBy(o => o.FromDate).ToListAsync(ct);
    }

    /// <summary>
    /// Períodos de problema que tocam o intervalo [<paramref name="from"/>,
    /// <paramref name="to"/>] (inclusivo), opcionalmente só os da entrada de áudio
    /// <paramref name="inputId"/>. Carrega o Spot.
    /// </summary>
    public async Task<List<OpenSchedule>> GetOverlappingAsync(DateOnly from, DateOnly to,
        int? inputId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.OpenSchedules.AsNoTracking()
            .Include(o => o.Spot)
            .Where(o => o.FromDate <= to && o.ToDate >= from
                && (inputId == null || o.Spot.AudioInputId == inputId))
            .OrderBy(o => o.FromDate).ToListAsync(ct);
    }

    /// <summary>
    /// Períodos de problema que já começaram (<c>FromDate</c> ≤ <paramref name="todayLocal"/>),
    /// com o Spot carregado.
    /// </summary>
    public async Task<List<OpenSchedule>> GetStartedAsync(DateOnly todayLocal,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.OpenSchedules.AsNoTracking()
            .Include(o => o.Spot)
            .Where(o => o.FromDate <= todayLocal)
            .ToListAsync(ct);
    }

    /// <summary>Grava o progresso do reescaneamento.</summary>
    public async Task SaveProgressAsync(int id, DateTime? scannedUntilUtc,
        DateOnly? minimumCheckedDay, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A direct update that skips change tracking; if the id doesn't exist, nothing changes and
        // no error is raised. Scheduling listeners are not notified because this is only scan
        // progress.
        await db.OpenSchedules.Where(o => o.Id == id)
            .ExecuteUpdateAsync(u => u
                .SetProperty(o => o.ScannedUntilUtc, scannedUntilUtc)
                .SetProperty(o => o.MinimumCheckedDay, minimumCheckedDay), ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Deleting an id that doesn't exist is a no-op, but the change notification still fires.
        await db.OpenSchedules.Where(o => o.Id == id).ExecuteDeleteAsync(ct);
        _schedule.NotifyChanged();
    }
}
