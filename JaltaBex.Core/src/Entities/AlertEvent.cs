namespace JaltaBex.Core.Entities;

public class AlertEvent
{
    public long Id { get; set; }

    public AlertKind Kind { get; set; }
    public AlertReason Reason { get; set; }

    // Null for alerts about the watchdog itself.
    public int? AudioInputId { get; set; }
    public AudioInput? AudioInput { get; set; }

    public DateTime StartedUtc { get; set; }

    // When the first notification actually went out — confirmation issues bypass the delay,
    // so a short event can have both timestamps.
    public DateTime? AlertedUtc { get; set; }
    /// <summary>
    /// A null EndedUtc means the alert is still open.
    /// </summary>
    public DateTime? EndedUtc { get; set; }

    public string? EndNote { get; set; }
    /// <summary>
    /// Reminder spacing is measured from here, not from StartedUtc.
    /// </summary>
    public DateTime? LastReminderUtc { get; set; }

    public List<AlertMessage> Messages { get; set; } = [];
}
