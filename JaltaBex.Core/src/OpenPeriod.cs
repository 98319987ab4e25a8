namespace JaltaBex.Core;

/// <summary>
/// A date range and an optional daily time-of-day window - the shape the search screen fills in.
///
/// <see cref="WindowStart"/>/<see cref="WindowEnd"/> are both set or both absent.
///
/// <see cref="MinPerDay"/> is the operator's own floor per day, when given.
/// </summary>
public sealed record OpenPeriod(
    DateOnly From,
    DateOnly To,
    TimeOnly? WindowStart,
    TimeOnly? WindowEnd,
    int? MinPerDay);
