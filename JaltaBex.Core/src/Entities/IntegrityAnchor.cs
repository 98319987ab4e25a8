namespace JaltaBex.Core.Entities;

/// <summary>
/// The seal of one closed recording day: its root, registered with the server, and the
/// independent timestamp of that root. One row per day.
/// </summary>
public class IntegrityAnchor
{
    public int Id { get; set; }

    // Local calendar day.
    public DateOnly Day { get; set; }

    /// <summary>
    /// Hex SHA-256 root of the day (Seal.DayRoot).
    /// </summary>
    public string Root { get; set; } = "";

    // The day's content in clear (JSON), as sent to the server.
    public string Detail { get; set; } = "";

    /// <summary>
    /// Minutes that started after this are not part of the root.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    // Null until the server returns a receipt that verifies.
    public DateTime? SentUtc { get; set; }

    /// <summary>
    /// The server's receive time exactly as it sent it: the receipt signs this text, so it is not
    /// parsed into a DateTime.
    /// </summary>
    public string? ServerReceivedUtc { get; set; }
    public string? Receipt { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// RFC 3161 timestamp response (base64) over the root; null until stamped.
    /// </summary>
    public string? Timestamp { get; set; }
    public string? TimestampAuthority { get; set; }
    public DateTime? TimestampUtc { get; set; }
    public string? TimestampError { get; set; }
}
