namespace JaltaBex.Core.Entities;

/// <summary>
/// SMS failure-alert settings: a single row, Id 1, with up to two recipients.
/// </summary>
public class AlertSettings
{
    public int Id { get; set; } = 1;

    // Off by default: no SMS goes out until someone turns it on with a phone.
    public bool Enabled { get; set; }

    // An empty phone means that recipient slot is unused; the name is optional.
    public string Name1 { get; set; } = "";
    public string Phone1 { get; set; } = "";
    public string Name2 { get; set; } = "";
    public string Phone2 { get; set; } = "";

    /// <summary>
    /// How long a problem must last before the alert opens.
    /// </summary>
    public int NoSignalToleranceSeconds { get; set; } = 60;

    // Send the "back to normal" SMS when the signal returns.
    public bool NotifyRecovery { get; set; } = true;

    /// <summary>
    /// Reminder spacing while the alert stays open; zero or less means no reminders.
    /// </summary>
    public int RepeatMinutes { get; set; } = 30;

    /// <summary>
    /// The recipients with a phone filled in, in slot order.
    /// </summary>
    public IEnumerable<(string Name, string Phone)> Recipients()
    {
        if (!string.IsNullOrWhiteSpace(Phone1)) yield return (Name1.Trim(), Phone1.Trim());
        if (!string.IsNullOrWhiteSpace(Phone2)) yield return (Name2.Trim(), Phone2.Trim());
    }
}
