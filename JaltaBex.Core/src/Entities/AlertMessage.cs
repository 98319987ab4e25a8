namespace JaltaBex.Core.Entities;

/// <summary>
/// One SMS of an alert event, to one recipient, with its delivery state at the provider.
/// </summary>
public class AlertMessage
{
    public long Id { get; set; }

    public long AlertEventId { get; set; }
    public AlertEvent AlertEvent { get; set; } = null!;

    public AlertMessageKind Kind { get; set; }

    // Name may be empty; a mobile phone is stored as its eleven digits (DDD + number).
    public string RecipientName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Text { get; set; } = "";

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Pending until the provider is reached. Attempts counts every try, network failures included.
    /// </summary>
    public SmsStatus Status { get; set; } = SmsStatus.Pending;
    public int Attempts { get; set; }

    // Null until the provider accepts or answers the send.
    public DateTime? SentUtc { get; set; }
    /// <summary>
    /// When Status last changed.
    /// </summary>
    public DateTime? StatusUtc { get; set; }

    // The provider's id for the SMS, used to ask for its delivery status later.
    public string? ProviderId { get; set; }
    public string? ProviderDescription { get; set; }
    public string? Carrier { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// True once the status can no longer change: delivered, or given up on by the provider,
    /// the carrier or the program. Pending, queued, in approval and sent are still under way.
    /// </summary>
    public bool IsFinal => Status is SmsStatus.Delivered or SmsStatus.Error or SmsStatus.Canceled
        or SmsStatus.BlackList or SmsStatus.Failed or SmsStatus.Blocked;
}
