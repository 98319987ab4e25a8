namespace JaltaBex.Data;

/// <summary>Search hit over the derived transcript full-text index (read-model use).</summary>
public record TranscriptHit(
    long Id,
    int AudioInputId,
    string InputName,
    DateTime StartUtc,
    DateTime EndUtc,
    string Snippet);

/// <summary>Per-input counts of FTS hits (read-model use).</summary>
public record TranscriptInputCount(int AudioInputId, string InputName, int Count);
