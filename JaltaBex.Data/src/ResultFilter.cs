/*
 * Filter for result queries: a UTC window, optionally narrowed by input, advertiser, statuses or
 * spot ids.
 */
using JaltaBex.Core.Entities;

namespace JaltaBex.Data;

/// <summary>
/// ForLocalDays ends the window at the local midnight after the last day, so days 3 to 5 run from
/// midnight of day 3 to midnight of day 6.
/// </summary>
public record ResultFilter(
    DateTime FromUtc,
    DateTime ToUtc,
    int? InputId = null,
    string? Advertiser = null,
    IReadOnlyCollection<AuditStatus>? Statuses = null,
    IReadOnlyCollection<int>? SpotIds = null)
{
    // Dia inteiro do operador (meia-noite local a meia-noite local)
    public static ResultFilter ForLocalDays(DateOnly from, DateOnly to, int? inputId = null,
        string? advertiser = null, IReadOnlyCollection<AuditStatus>? statuses = null)
        => new(
            from.ToDateTime(TimeOnly.MinValue).ToUniversalTime(),
            to.AddDays(1).ToDateTime(TimeOnly.MinValue).ToUniversalTime(),
            inputId, advertiser, statuses);
}
