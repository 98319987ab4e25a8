/*
 * Walks AlertService through one stored outage. It saves settings and per-input rules, opens a
 * no-signal event with queued SMS messages, expires stale messages, marks one as sent, closes the
 * event and purges. Every call uses the same TestDb database, so each step reads what the step
 * before it wrote.
 */
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Data;

public class AlertServiceTests
{
    [Fact]
    public async Task Alert_settings_inputs_events_and_messages_are_stored()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<AlertService>();
        var alerts = t.Get<AlertService>();
        var input = await t.AddInputAsync();
        var now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

        // Configuração e regras por entrada; gravar de novo substitui as faixas de silêncio.
        var quiet = new AlertQuietSlot { Days = WeekDays.Weekend, Start = new(0, 0), End = new(6, 0) };
        // The first save stores the same quiet slot twice. The second save, with one slot, must be
        // what remains, which shows that saving replaces the slots instead of adding to them.
        await alerts.SaveAsync(new AlertSettings { Enabled = true, Name1 = "Técnico", Phone1 = "11999990000" },
            [new AlertInput { AudioInputId = input.Id, QuietSlots = [quiet, quiet] }]);
        await alerts.SaveAsync(await alerts.GetSettingsAsync(), [new AlertInput { AudioInputId = input.Id, Enabled = false, QuietSlots = [quiet] }]);
        Assert.Equal("Técnico", (await alerts.GetSettingsAsync()).Name1);
        var rule = Assert.Single(await alerts.GetInputsAsync());
        Assert.False(rule.Enabled);
        Assert.Single(rule.QuietSlots);

        // Uma queda aberta, com um SMS pendente e um antigo.
        var ev = await alerts.AddEventAsync(new AlertEvent { Kind = AlertKind.NoSignal, Reason = AlertReason.Silence, AudioInputId = input.Id, StartedUtc = now.AddMinutes(-5) });
        // Relative to the fixed now, one message is 4 minutes old and the other 2 hours old.
        await alerts.AddMessagesAsync([
            new AlertMessage { AlertEventId = ev.Id, Phone = "11999990000", Text = "Sem sinal", CreatedUtc = now.AddMinutes(-4) },
            new AlertMessage { AlertEventId = ev.Id, Phone = "11999990000", Text = "Antigo", CreatedUtc = now.AddHours(-2) }]);
        Assert.Equal(ev.Id, Assert.Single(await alerts.GetOpenEventsAsync()).Id);
        // GetPendingAsync already leaves out the two-hour-old message, before any expiry runs.
        Assert.Equal("Sem sinal", Assert.Single(await alerts.GetPendingAsync(now)).Text);

        // O antigo é cancelado; o atual sai e conta como enviado.
        await alerts.ExpirePendingAsync(now);
        var msg = Assert.Single(await alerts.GetPendingAsync(now));
        msg.Status = SmsStatus.Sent; msg.SentUtc = now; msg.ProviderId = "p1";
        await alerts.UpdateMessageAsync(msg);
        // The sent message counts within the last hour, and GetTrackingAsync returns exactly that
        // one message.
        Assert.Equal(1, await alerts.CountSentSinceAsync(now.AddHours(-1)));
        Assert.Single(await alerts.GetTrackingAsync(now));

        // Fechada a queda, ela sai dos abertos, aparece no histórico e a limpeza apaga só encerrados antigos.
        await alerts.UpdateEventAsync(ev.Id, now, "voltou", null);
        Assert.Empty(await alerts.GetOpenEventsAsync());
        var listed = Assert.Single(await alerts.GetEventsAsync(now.AddDays(-1), now.AddDays(1), input.Id));
        Assert.Equal(2, listed.Messages.Count);
        // The event ended exactly at now. Purging with now as the argument keeps it, and one
        // second later it is removed, so an event whose end equals the argument is not purged.
        Assert.Equal(0, await alerts.PurgeAsync(now));
        Assert.Equal(1, await alerts.PurgeAsync(now.AddSeconds(1)));
    }
}
