namespace JaltaBex.Core.Entities;

/// <summary>
/// A weekly quiet window of one input's alert (days + start/end in local time). Same shape as
/// <see cref="RecordingSlot"/>, so the schedule evaluator is reused through <see cref="AsSlot"/>.
/// </summary>
public class AlertQuietSlot
{
    public int Id { get; set; }
    public int AudioInputId { get; set; }
    public WeekDays Days { get; set; }

    // A start after the end runs across midnight.
    public TimeOnly Start { get; set; }
    public TimeOnly End { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// The same window as a recording slot, for <see cref="RecordingPlan"/>. Not attached to any input.
    /// </summary>
    public RecordingSlot AsSlot() => new()
    {
        Days = Days,
        Start = Start,
        End = End,
        SortOrder = SortOrder,
    };
}
