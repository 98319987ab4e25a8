namespace JaltaBex.Core.Licensing;

/// <summary>
/// Os limites de gravação que a licença impõe, vistos por quem grava e por quem cadastra entradas.
/// Sem licença nenhuma em jogo vale <see cref="UnlimitedRecordingPolicy"/>.
/// </summary>
public interface IRecordingPolicy
{
    /// <summary>Quantas entradas podem gravar ao mesmo tempo.</summary>
    int MaxInputs { get; }

    /// <summary>Se as gravações começam sozinhas ao abrir o programa; false = só pelo botão Gravar.</summary>
    bool AutoStart { get; }

    /// <summary>Teto de duração de cada gravação (demonstração); null = sem teto.</summary>
    TimeSpan? SessionLimit { get; }

    /// <summary>Texto mostrado quando uma entrada é recusada pelo limite.</summary>
    string LimitMessage { get; }

    /// <summary>Os limites mudaram: quem grava reaplica na hora.</summary>
    event EventHandler? Changed;

    /// <summary>Avisa que uma gravação começou sob <see cref="SessionLimit"/>.</summary>
    void DemoRecordingStarted();
}
