namespace JaltaBex.Core.Entities;

/// <summary>
/// Per-input alert rule. The input id is also the key, so an input has at most one row;
/// an input without a row is alerted by default.
/// </summary>
public class AlertInput
{
    public int AudioInputId { get; set; }

    public bool Enabled { get; set; } = true;

    // Windows of the week when this input raises no alert.
    public List<AlertQuietSlot> QuietSlots { get; set; } = [];
}
