namespace JaltaBex.Core.Licensing;

/// <summary>
/// A política quando nenhuma licença restringe: todas as entradas gravam, desde a abertura e sem teto
/// de duração. Os limites nunca mudam.
/// </summary>
public sealed class UnlimitedRecordingPolicy : IRecordingPolicy
{
    public static UnlimitedRecordingPolicy Instance { get; } = new();

    private UnlimitedRecordingPolicy() { }

    /// <summary>Sem limite de plano; a trava técnica de entradas fica com quem cadastra.</summary>
    public int MaxInputs => int.MaxValue;

    public bool AutoStart => true;

    public TimeSpan? SessionLimit => null;

    /// <summary>Nunca mostrado, pois nenhuma entrada passa de <see cref="MaxInputs"/>.</summary>
    public string LimitMessage => "Limite de entradas atingido.";

    // Nothing ever changes, so handlers are not even kept.
    public event EventHandler? Changed { add { } remove { } }

    public void DemoRecordingStarted() { }
}
