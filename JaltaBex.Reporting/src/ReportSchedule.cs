namespace JaltaBex.Reporting;

/// <summary>Aritmética do agendamento de publicação automática, sem relógio nem estado.</summary>
public static class ReportSchedule
{
    /// <summary>
    /// Folga depois do horário de corte antes de o ciclo ser dado por fechado e poder ser publicado.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(15);

    /// <summary>
    /// O fim de ciclo (horário de corte de um dia) mais recente que já ficou para trás de
    /// <paramref name="nowLocal"/> por pelo menos <see cref="Grace"/>.
    /// Nunca cai depois de <paramref name="nowLocal"/>.
    /// </summary>
    public static DateTime LatestDueCycleEnd(DateTime nowLocal, TimeOnly time)
    {
        // The cutoff on today's date is the starting candidate and moves back one day at a time
        // until it is at least Grace old.
        var cycle = DateOnly.FromDateTime(nowLocal).ToDateTime(time);
        // With a 23:50 cutoff and now at 00:02, today's 23:50 and yesterday's 23:50 are both too
        // recent, so the result is two days back.
        while (cycle + Grace > nowLocal)
            cycle = cycle.AddDays(-1);
        return cycle;
    }

    /// <summary>
    /// O fim do ciclo que já venceu e ainda não foi publicado, <c>null</c> quando ele já foi
    /// publicado (<paramref name="lastCycleEndLocal"/> não é anterior a ele).
    /// </summary>
    public static DateTime? DueCycleEnd(DateTime nowLocal, TimeOnly time, DateTime? lastCycleEndLocal)
    {
        var cycle = LatestDueCycleEnd(nowLocal, time);
        // With no prior publication, the latest due cycle is always pending.
        return lastCycleEndLocal is null || lastCycleEndLocal.Value < cycle ? cycle : null;
    }

    /// <summary>
    /// A hora em que o programador deve disparar: agora, se há ciclo vencido e não publicado; senão,
    /// o corte do dia posterior ao ciclo mais recente que vence, mais <see cref="Grace"/> — o mais
    /// cedo que o ciclo seguinte pode se fechar.
    /// </summary>
    public static DateTime NextRunLocal(DateTime nowLocal, TimeOnly time, DateTime? lastCycleEndLocal)
    {
        if (DueCycleEnd(nowLocal, time, lastCycleEndLocal) is not null)
            return nowLocal;
        // One day after the latest due cycle plus Grace is the first instant the next cycle can
        // count as closed.
        return LatestDueCycleEnd(nowLocal, time).AddDays(1) + Grace;
    }
}
