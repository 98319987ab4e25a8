namespace JaltaBex.Core;

/// <summary>
/// The single definition of "which recordings are too old to keep". It compares
/// a concrete cutoff <i>date</i> against the date parsed out of a recording
/// folder&#x27;s <c>yyyy-MM-dd</c> name. Pure — no clock, no I/O.
/// </summary>
public static class RetentionPolicy
{
    /// <summary>
    /// Lowest retention ever honored, whatever the configured value says.
    /// </summary>
    public const int MinimumDays = 30;

    /// <summary>
    /// First date that is <i>kept</i>; everything before it is removable. With a
    /// retention of 30, recordings are kept from 30 days before
    /// <paramref name="today"/> through today.
    /// </summary>
    public static DateOnly CutoffDate(DateOnly today, int retentionDays) =>
        today.AddDays(-Math.Max(retentionDays, MinimumDays));

    /// <summary>Is a recording day folder (named by its date) outside the retention window?</summary>
    public static bool IsExpired(DateOnly folderDate, DateOnly today, int retentionDays) =>
        folderDate < CutoffDate(today, retentionDays);
}
