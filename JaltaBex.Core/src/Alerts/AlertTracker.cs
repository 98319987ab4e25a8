using JaltaBex.Core.Entities;

namespace JaltaBex.Core.Alerts
{
    /// <summary>
    /// Turns the per-tick health of an input into edges: it applies the no-signal tolerance and decides when an open alert
    /// should remind, close or recover, together with the message to send. Pure: no file, no database, no clock and no SMS,
    /// so every edge is tested with synthetic ticks and the monitor just performs what Step returns.
    ///
    /// The alert opens once the problem has lasted the tolerance. The recovery message waits ten seconds for a signal that
    /// only blinks to come back.
    /// </summary>
    public sealed class AlertTracker
    {
        /// <summary>How long a signal must stay back before the recovery message, so a blink that returns at once sends nothing.</summary>
        public static readonly TimeSpan RecoveryGrace = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Per-input alert slot; HealthySinceUtc is set only while an open alert waits out the
        /// recovery grace.
        /// </summary>
        private sealed class State
        {
            public bool Open;
            public DateTime StartedUtc;
            public AlertReason Reason;
            public DateTime LastSmsUtc;
            public DateTime? HealthySinceUtc;
        }

        /// <summary>One slot per input, created the first time the input shows up.</summary>
        private readonly Dictionary<int, State> _states = new();

        /// <summary>Whether the input has an open alert.</summary>
        public bool IsOpen(int inputId) =>
            _states.TryGetValue(inputId, out var state) && state.Open;

        /// <summary>
        /// Sets an alert that was restored from the history after a service restart, without the tolerance and without sending
        /// the message again: the last SMS time keeps the repeat timing, and the recovery still works.
        /// </summary>
        public void Restore(int inputId, AlertReason reason, DateTime startedUtc, DateTime lastSmsUtc) =>
            _states[inputId] = new State { Open = true, Reason = reason, StartedUtc = startedUtc, LastSmsUtc = lastSmsUtc };

        /// <summary>
        /// Advances the alert of one input one check. Returns the action to perform (open, repeat, close or recover), or null
        /// when nothing changes.
        /// </summary>
        /// <param name="snap">The latest snapshot: the input's health and, for a problem, when it began.</param>
        /// <param name="nowUtc">The UTC instant the check stands at.</param>
        /// <param name="settings">Recovery notice switch, repeat interval and tolerance.</param>
        /// <param name="monitored">False when the input is idle, paused or starting: an open alert closes without a message.</param>
        /// <param name="quiet">True during the quiet period: no alert opens, repeats pause and the recovery sends no SMS.</param>
        public AlertAction? Step(InputSnapshot snap, DateTime nowUtc, AlertSettings settings, bool monitored, bool quiet)
        {
            // An input seen for the first time gets an empty, closed slot so every later branch
            // can read state.
            if (!_states.TryGetValue(snap.InputId, out var state)) _states[snap.InputId] = state = new State();

            // Ignored health is handled like unmonitored: an open alert closes rather than waiting
            // for a verdict.
            if (!monitored || snap.Health == InputHealth.Ignored)
            {
                if (!state.Open)
                    return null;

                // Removing the slot means a later problem must pass the tolerance again before a
                // new alert opens.
                _states.Remove(snap.InputId);
                return new AlertAction(snap.InputId, AlertActionKind.Close, state.Reason, state.StartedUtc, nowUtc,
                    SendSms: false, Note: monitored ? "Gravação parada" : "Alerta desligado");
            }

            if (snap.Health == InputHealth.Problem)
            {
                // Any problem tick restarts the grace, so a signal that blinks back and drops
                // again never recovers.
                state.HealthySinceUtc = null;
                if (!state.Open)
                {
                    // With no start time given, the problem counts from now, so a tolerance above
                    // zero waits at least one more tick.
                    var problemSince = snap.ProblemSinceUtc ?? nowUtc;
                    // Example: tolerance 30, problem since 12:00:00, so the alert opens on the
                    // first tick at or after 12:00:30.
                    if (quiet || nowUtc - problemSince < TimeSpan.FromSeconds(settings.NoSignalToleranceSeconds))
                        return null;

                    state.Open = true;
                    state.StartedUtc = problemSince;
                    state.Reason = snap.Reason;
                    state.LastSmsUtc = nowUtc;
                    return new AlertAction(snap.InputId, AlertActionKind.Open, snap.Reason, problemSince);
                }

                // RepeatMinutes of zero or less disables reminders; a quiet tick skips the repeat
                // without moving LastSmsUtc, so it fires on the first tick after quiet ends.
                if (settings.RepeatMinutes > 0 && !quiet && nowUtc - state.LastSmsUtc >= TimeSpan.FromMinutes(settings.RepeatMinutes))
                {
                    state.LastSmsUtc = nowUtc;
                    return new AlertAction(snap.InputId, AlertActionKind.Remind, state.Reason, state.StartedUtc);
                }

                return null;
            }

            if (!state.Open)
                return null;

            // ??= keeps the first healthy instant; example: healthy from 12:05:00, recovery at the
            // first tick at or after 12:05:10.
            state.HealthySinceUtc ??= nowUtc;
            if (nowUtc - state.HealthySinceUtc.Value < RecoveryGrace)
                return null;

            _states.Remove(snap.InputId);
            // EndedUtc is when the signal came back, not when the grace ran out.
            return new AlertAction(snap.InputId, AlertActionKind.Recover, state.Reason, state.StartedUtc, state.HealthySinceUtc,
                SendSms: settings.NotifyRecovery && !quiet, Note: "Sinal voltou");
        }
    }
}
