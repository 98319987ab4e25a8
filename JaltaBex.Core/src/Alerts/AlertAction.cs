using JaltaBex.Core.Entities;

namespace JaltaBex.Core.Alerts
{
    /// <summary>
    /// What the tracker decided to do for one input on one tick. The monitor acts on it, and sends the SMS when SendSms is true.
    /// </summary>
    /// <param name="InputId">The input the action is about.</param>
    /// <param name="Kind">Open (the no-signal alert began), Remind (reminder of an alert still open), Recover (the signal came back) or Close (monitoring stopped before the signal came back).</param>
    /// <param name="Reason">Why: no signal, or a codec error (the reason stays for the message).</param>
    /// <param name="StartedUtc">When the problem started, kept for the recovery message.</param>
    /// <param name="EndedUtc">When it finished, on Recover and Close; else null.</param>
    /// <param name="SendSms">False on Close, and on Recover when the recovery notice is off or the quiet period is on.</param>
    /// <param name="Note">Free text for the history, e.g. that recording stopped or the signal came back.</param>
    public sealed record AlertAction(
        int InputId,
        AlertActionKind Kind,
        AlertReason Reason,
        DateTime StartedUtc,
        DateTime? EndedUtc = null,
        bool SendSms = true,
        string? Note = null);
}
