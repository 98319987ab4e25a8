using JaltaBex.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>
/// Alertas por SMS. Regras, eventos, histórico e pendentes ficam no banco do mesmo jeito
/// que o resto das configurações vai, então subir para a web é trocar a fábrica do
/// <see cref="IDbContextFactory{TContext}"/> e este serviço continua igual.
///
/// NotifyChanged avisa sempre que algo que a UI conhece muda de fora da tela.
/// </summary>
public class AlertService
{
    private readonly IDbContextFactory<AuditorDbContext> _dbFactory;

    public AlertService(IDbContextFactory<AuditorDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>Dispara quando algo que a tela de alertas exibe mudou no banco.</summary>
    public event EventHandler? Changed;

    /// <summary>Para quem grava numa conexão própria (o monitor, o job) avisar a UI da configuração aberta.</summary>
    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    // --- configuração ---

    public async Task<AlertSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A missing row gives a default settings object that is not saved.
        var settings = await db.AlertSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        return settings ?? new AlertSettings();
    }

    public async Task<List<AlertInput>> GetInputsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.AlertInputs.AsNoTracking().Include(x => x.QuietSlots).ToListAsync(ct);
    }

    /// <summary>
    /// Grava geral + regras por entrada. As entradas de <paramref name="inputs"/> têm
    /// suas regras substituídas por completo.
    /// </summary>
    public async Task SaveAsync(AlertSettings settings, IReadOnlyCollection<AlertInput> inputs, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Id fixo: um único registro de configuração, sem depender do autoincremento.
        settings.Id = 1;
        // Update replaces every column of the single row with the values in settings.
        if (await db.AlertSettings.AnyAsync(ct)) db.AlertSettings.Update(settings);
        else db.AlertSettings.Add(settings);

        var ids = inputs.Select(i => i.AudioInputId).ToList();
        // Delete and re-add run inside one transaction: inputs not in the list keep their rules,
        // and a failure before commit leaves the old rules in place.
        await db.AlertInputs.Where(x => ids.Contains(x.AudioInputId)).ExecuteDeleteAsync(ct);

        foreach (var input in inputs)
        {
            // Fresh slot objects are built, with SortOrder taken from list position 0, 1, 2 and so
            // on, so the caller's instances are never attached to this context and the display
            // order survives.
            var slots = input.QuietSlots.Select((s, n) => new AlertQuietSlot
                { Days = s.Days, Start = s.Start, End = s.End, SortOrder = n }).ToList();
            db.AlertInputs.Add(new AlertInput
            {
                AudioInputId = input.AudioInputId,
                Enabled = input.Enabled,
                QuietSlots = slots
            });
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // Raised only after the commit, so listeners reread data that is already saved.
        NotifyChanged();
    }

    // --- alarme ---

    public async Task<AlertEvent> AddEventAsync(AlertEvent ev, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.AlertEvents.Add(ev);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
        return ev;
    }

    /// <summary>
    /// Só os campos que o alarme realmente mudou: o fim da queda e o último lembrete. O resto
    /// permanece intacto.
    /// </summary>
    public async Task UpdateEventAsync(long id, DateTime? endedUtc = null, string? endNote = null, DateTime? lastReminderUtc = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var ev = await db.AlertEvents.FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id is ignored and raises no notification.
        if (ev is null) return;
        // Null means leave as is, so this method cannot reopen a closed event; endNote is only
        // written together with endedUtc.
        if (endedUtc is not null)
        {
            ev.EndedUtc = endedUtc;
            ev.EndNote = endNote;
        }
        if (lastReminderUtc is not null) ev.LastReminderUtc = lastReminderUtc;
        await db.SaveChangesAsync(ct);
        NotifyChanged();
    }

    /// <summary>Quedas ainda abertas, para o alarme retomar daqui depois de um reinício.</summary>
    public async Task<List<AlertEvent>> GetOpenEventsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.AlertEvents.AsNoTracking()
            .Where(x => x.EndedUtc == null && x.Kind == AlertKind.NoSignal)
            .ToListAsync(ct);
    }

    public async Task AddMessagesAsync(IEnumerable<AlertMessage> messages, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.AlertMessages.AddRange(messages);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
    }

    /// <summary>SMS na fila há pouco, únicos que ainda serão enviados.</summary>
    public async Task<List<AlertMessage>> GetPendingAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // Pendente antigo nunca sai: depois de um tempo o evento a que se refere
        // já está resolvido e o SMS deixaria de fazer sentido.
        var from = nowUtc.AddHours(-1);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.AlertMessages.AsNoTracking()
            .Where(x => x.Status == SmsStatus.Pending && x.CreatedUtc >= from)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// SMS enviados que ainda podem mudar de status. O bound inferior limita o tráfego com o
    /// provedor a cada ciclo: depois de 24h a chance de um SMS ser confirmado ou entregue é
    /// desprezível, e o conjunto que o alarme rechecaria cresceria para sempre.
    /// </summary>
    public async Task<List<AlertMessage>> GetTrackingAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // With now at 12:00 on one day, messages sent from 12:00 the day before are rechecked;
        // older ones keep their last status.
        var from = nowUtc.AddHours(-24);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.AlertMessages.AsNoTracking()
            .Where(x => x.ProviderId != null && x.SentUtc >= from
                     && (x.Status == SmsStatus.Sent || x.Status == SmsStatus.Delivered || x.Status == SmsStatus.Error))
            .ToListAsync(ct);
    }

    public async Task ExpirePendingAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // Same cutoff as GetPendingAsync: a message created exactly at the limit stays pending.
        var limit = nowUtc.AddHours(-1);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var changed = await db.AlertMessages
            .Where(x => x.Status == SmsStatus.Pending && x.CreatedUtc < limit)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.Status, SmsStatus.Canceled)
                                      .SetProperty(x => x.StatusUtc, nowUtc), ct);
        // Um SMS que vira cancelado sai da lista de pendentes; sem o aviso a tela só
        // recontaria na próxima mudança.
        if (changed > 0) NotifyChanged();
    }

    /// <summary>
    /// Quantos SMS saíram desde certo momento. Mede gasto em SMS, não volume de alertas: um
    /// grupo de 2 números envia 2 por alerta.
    /// </summary>
    public async Task<int> CountSentSinceAsync(DateTime fromUtc, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Counts messages, not alerts; a message that never got a SentUtc is not counted.
        return await db.AlertMessages.CountAsync(x => x.SentUtc != null && x.SentUtc >= fromUtc, ct);
    }

    public async Task UpdateMessageAsync(AlertMessage m, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Update marks every column as modified, so the message passed in must carry all its
        // fields, not only the changed one.
        db.AlertMessages.Update(m);
        await db.SaveChangesAsync(ct);
        NotifyChanged();
    }

    // --- consulta e limpeza ---

    /// <summary>
    /// Eventos do período, mais os eventos abertos que começaram antes dele: uma queda que
    /// atravessa a data de início escolhida continua aparecendo, com a duração ainda correndo,
    /// em vez de sumir por ter começado fora da janela.
    /// </summary>
    public async Task<List<AlertEvent>> GetEventsAsync(
        DateTime fromUtc, DateTime toUtc, int? inputId = null, int take = 500, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.AlertEvents.AsNoTracking()
            .Include(x => x.AudioInput).Include(x => x.Messages)
            .Where(x => (x.StartedUtc >= fromUtc && x.StartedUtc < toUtc) || x.EndedUtc == null)
            .Where(x => inputId == null || x.AudioInputId == inputId)
            .OrderByDescending(x => x.StartedUtc)
            .Take(take).ToListAsync(ct);
    }

    /// <summary>
    /// Apaga eventos encerrados antes da data informada. Eventos abertos nunca são apagados:
    /// o alarme ainda pode precisar deles.
    /// </summary>
    public async Task<int> PurgeAsync(DateTime beforeUtc, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The comparison is strict: an event ended exactly at beforeUtc is kept.
        return await db.AlertEvents.Where(x => x.EndedUtc != null && x.EndedUtc < beforeUtc)
            .ExecuteDeleteAsync(ct);
    }
}
