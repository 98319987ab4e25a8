namespace JaltaBex.Core.Entities;

/// <summary>Uma janela semanal de gravação de uma entrada (dias + início/fim em hora local).</summary>
public class RecordingSlot
{
    public int Id { get; set; }
    public int AudioInputId { get; set; }
    public WeekDays Days { get; set; }
    public TimeOnly Start { get; set; }
    public TimeOnly End { get; set; }
    public int SortOrder { get; set; }
}
