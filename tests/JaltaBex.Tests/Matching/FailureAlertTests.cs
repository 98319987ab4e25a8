/*
 * Drives FailureAlertService through simulated time by calling EvaluateAsync with chosen instants.
 * The recorder views come from a delegate over a list, so replacing views[0] between calls changes
 * what the next evaluation sees. Alert settings go through AlertService into the test database,
 * and the test then reads back the resulting event with its messages. SMS endpoints point to a
 * closed local port, so every send fails at the network level and the failure is recorded on each
 * message.
 */
using JaltaBex.Audio;
using JaltaBex.Core.Alerts;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Matching.Alerts;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace JaltaBex.Tests.Matching;

public class FailureAlertTests
{
    /// <summary>Configuração de SMS com os endereços numa porta fechada desta máquina: o envio falha por rede.</summary>
    sealed class ClosedPortConfig : ISmsConfigSource
    {
        public Task<SmsConfig?> GetAsync(CancellationToken ct) => Task.FromResult<SmsConfig?>(new SmsConfig(1, "smsdev",
            "https://127.0.0.1:9/envio", "https://127.0.0.1:9/situacao", "https://127.0.0.1:9/saldo", 9, "chave", 50, new DateOnly(2030, 1, 1)));
    }

    [Fact]
    public async Task Loss_past_tolerance_alerts_repeats_and_recovers_recording_the_failed_send()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var alerts = t.Get<AlertService>();
        // The tolerance is 30 s of failure before an alert, and reminders repeat every minute.
        await alerts.SaveAsync(new AlertSettings { Enabled = true, Name1 = "Técnico", Phone1 = "(21) 99999-0000", NoSignalToleranceSeconds = 30, RepeatMinutes = 1 }, []);
        // t0 lies ten minutes in the past, so every evaluation instant used below is already past.
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        var views = new List<RecorderView> { new(input.Id, RecorderState.NoSignal, t0, false) };
        var service = new FailureAlertService(alerts, t.Get<InputService>(), new SmsDevGateway(), new ClosedPortConfig(),
            () => views, () => true, NullLogger<FailureAlertService>.Instance);
        var raised = new List<AlertRaised>();
        service.Raised += (_, a) => raised.Add(a);

        await service.EvaluateAsync(t0.AddSeconds(20), default);   // dentro da tolerância
        // The failure has lasted 31 s, past the 30 s tolerance, so the alert opens.
        await service.EvaluateAsync(t0.AddSeconds(31), default);   // abre
        // This is 64 s after the opening, more than the one-minute repeat, so a reminder is
        // queued.
        await service.EvaluateAsync(t0.AddSeconds(95), default);   // lembrete
        views[0] = new(input.Id, RecorderState.Recording, null, false);
        await service.EvaluateAsync(t0.AddSeconds(100), default);  // sinal de volta, na carência
        await service.EvaluateAsync(t0.AddSeconds(111), default);  // normalizou
        // Each pending message gets one send attempt, and each attempt fails.
        await service.SendPendingAsync(default);

        Assert.Equal([AlertActionKind.Open, AlertActionKind.Recover], raised.Select(a => a.Kind));
        await using var db = t.NewContext();
        var ev = await db.AlertEvents.Include(e => e.Messages).SingleAsync();
        // The event ends at +100 s, when the signal came back, not at +111 s when recovery was
        // declared.
        Assert.Equal((AlertKind.NoSignal, AlertReason.Silence, t0, t0.AddSeconds(100)), (ev.Kind, ev.Reason, ev.StartedUtc, ev.EndedUtc!.Value));
        Assert.Equal([AlertMessageKind.Alert, AlertMessageKind.Reminder, AlertMessageKind.Recovery], ev.Messages.OrderBy(m => m.Id).Select(m => m.Kind));
        Assert.All(ev.Messages, m =>
        {
            // The phone number is stored as digits only, and each message stays Pending after one
            // failed attempt.
            Assert.Equal(("21999990000", SmsStatus.Pending, 1), (m.Phone, m.Status, m.Attempts));
            Assert.StartsWith("Sem conexão com a SMS Dev", m.LastError);
        });
        // SendProblem holds the same error text as the failed messages.
        Assert.Equal(ev.Messages[0].LastError, service.SendProblem);
    }

    [Fact]
    public async Task Reconnecting_stream_keeps_its_alert_open_without_recovery_or_new_alert()
    {
        await using var t = await MatchingSetup.CreateAsync();
        var input = await t.AddInputAsync();
        var alerts = t.Get<AlertService>();
        // Repeat is set to 0, and only the opening alert is expected.
        await alerts.SaveAsync(new AlertSettings { Enabled = true, Name1 = "Técnico", Phone1 = "(21) 99999-0000", NoSignalToleranceSeconds = 30, RepeatMinutes = 0 }, []);
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        // Unlike the first test, the fourth argument is true.
        var views = new List<RecorderView> { new(input.Id, RecorderState.Error, t0, true) };
        var service = new FailureAlertService(alerts, t.Get<InputService>(), new SmsDevGateway(), new ClosedPortConfig(),
            () => views, () => true, NullLogger<FailureAlertService>.Instance);

        await service.EvaluateAsync(t0.AddSeconds(31), default);   // abre
        views[0] = new(input.Id, RecorderState.Starting, t0, true);  // reconectando, além da carência
        // While the view stays Starting, the open event neither recovers nor gets new messages.
        await service.EvaluateAsync(t0.AddSeconds(40), default);
        await service.EvaluateAsync(t0.AddSeconds(60), default);
        views[0] = new(input.Id, RecorderState.Error, t0, true);     // a reconexão falhou
        // Going back to Error while the event is still open adds no second alert.
        await service.EvaluateAsync(t0.AddSeconds(65), default);

        // A Starting view with this flag snapshots as Ignored, which is why reconnecting neither
        // closes nor raises anything.
        Assert.Equal(InputHealth.Ignored, FailureAlertService.Snapshot(views[0] with { State = RecorderState.Starting }).Health);
        await using var db = t.NewContext();
        var ev = await db.AlertEvents.Include(e => e.Messages).SingleAsync();
        Assert.Null(ev.EndedUtc);
        Assert.Equal([AlertMessageKind.Alert], ev.Messages.Select(m => m.Kind));
    }

    [Fact]
    public void Video_problem_while_recording_is_a_problem_with_its_own_reason()
    {
        var since = DateTime.UtcNow;
        // Snap builds a Recording view that carries a video problem and the time it began.
        InputSnapshot Snap(VideoProblem p) => FailureAlertService.Snapshot(new RecorderView(1, RecorderState.Recording, null, false, p, since));

        Assert.Equal(InputHealth.Healthy, Snap(VideoProblem.None).Health);
        // NoVideo maps to NoImage, Black to Black, Frozen to Frozen and Stalled to Stream, and
        // each keeps the time the problem began.
        Assert.Equal([(AlertReason.NoImage, since), (AlertReason.Black, since), (AlertReason.Frozen, since), (AlertReason.Stream, since)],
            new[] { VideoProblem.NoVideo, VideoProblem.Black, VideoProblem.Frozen, VideoProblem.Stalled }.Select(p => (Snap(p).Reason, Snap(p).ProblemSinceUtc!.Value)));
    }
}
