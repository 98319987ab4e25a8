using JaltaBex.Core.Entities;

namespace JaltaBex.Core.Alerts;

/// <summary>
/// A saúde de uma entrada num instante, como o monitor a vê: o que <see cref="AlertTracker.Step"/> recebe a cada verificação.
/// </summary>
/// <param name="InputId">A entrada.</param>
/// <param name="Health">Com problema, saudável, ou sem veredito.</param>
/// <param name="ProblemSinceUtc">Desde quando o problema dura; null sem problema, ou quando não se sabe (conta a partir de agora).</param>
/// <param name="Reason">Por que está com problema; None quando não está.</param>
public sealed record InputSnapshot(
    int InputId,
    InputHealth Health,
    DateTime? ProblemSinceUtc,
    AlertReason Reason = AlertReason.None);
