namespace JaltaBex.Core.Entities;

/// <summary>
/// One integration call or folder import, for the history on the integration screen.
/// </summary>
public class IntegrationLog
{
    public long Id { get; set; }
    public DateTime WhenUtc { get; set; } = DateTime.UtcNow;

    public IntegrationOrigin Origin { get; set; }

    // The key name for the API, the file name for the folder.
    public string Source { get; set; } = "";
    public string Action { get; set; } = "";

    // Caller address; null for folder imports.
    public string? Ip { get; set; }

    public int StatusCode { get; set; }
    public bool Success { get; set; }
    public string Summary { get; set; } = "";
    public int DurationMs { get; set; }
}
