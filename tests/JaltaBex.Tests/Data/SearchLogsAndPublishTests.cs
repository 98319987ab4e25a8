/*
 * Checks three data services, each against its own TestDb or temporary folder: full-text search
 * over transcript segments, log lines written through FileLogging and parsed back by LogReader,
 * and the report publish settings. Each database test registers its service as a singleton on the
 * test's service collection, then resolves it with Get. It seeds rows through a separate context.
 * Then it checks both what the service returns and what a later read shows was persisted.
 */
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace JaltaBex.Tests.Data;

public class SearchLogsAndPublishTests
{
    [Fact]
    public async Task Transcript_words_are_found_by_prefix_phrase_and_without_accents_in_period_and_input()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<TranscriptSearchService>();
        var search = t.Get<TranscriptSearchService>();
        var a = await t.AddInputAsync("Radio A");
        var b = await t.AddInputAsync("Radio B");
        // With the ±1 hour window used below, the segments at this instant and one minute later
        // are inside it, and the segment two days later is outside it.
        var at = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        await using (var db = t.NewContext())
        {
            // The first segment uses accented spelling, the second belongs to another input and
            // orders the words differently, and the third spells the word without accents but lies
            // outside the period, so one seed covers accent folding, input filtering and the
            // period filter.
            db.TranscriptSegments.AddRange(
                new TranscriptSegment { AudioInputId = a.Id, StartUtc = at, EndUtc = at.AddSeconds(30), Text = "Promoção de verão na Loja Central" },
                new TranscriptSegment { AudioInputId = b.Id, StartUtc = at.AddMinutes(1), EndUtc = at.AddMinutes(2), Text = "Loja do centro em promoção" },
                new TranscriptSegment { AudioInputId = a.Id, StartUtc = at.AddDays(2), EndUtc = at.AddDays(2).AddSeconds(30), Text = "promocao fora do periodo" });
            await db.SaveChangesAsync();
        }

        // Regras da consulta: palavras viram prefixo (AND); aspas, frase exata; sinais de operador somem.
        Assert.Equal("\"promo\"* AND \"loja central\"", TranscriptSearchService.BuildMatchQuery("promo \"loja central\""));
        // The input holds only operator characters and spaces, so once those are dropped nothing
        // is left to search and the builder returns null.
        Assert.Null(TranscriptSearchService.BuildMatchQuery(" -*\" "));

        // "promocao" without accents matches both "Promoção" and "promoção". Input b (start at+1
        // min) is expected before input a (start at), so hits are listed with the latest start
        // first.
        var hits = await search.SearchAsync("promocao", at.AddHours(-1), at.AddHours(1), null, 10);
        Assert.Equal([b.Id, a.Id], hits.Select(h => h.AudioInputId));
        // The snippet keeps the stored accented spelling and wraps the matched word between
        // MarkStart and MarkEnd.
        Assert.Contains($"{TranscriptSearchService.MarkStart}Promoção{TranscriptSearchService.MarkEnd}", hits[1].Snippet);
        Assert.Equal(at, hits[1].StartUtc);
        // The quoted phrase matches only the first segment, because the second says "Loja do
        // centro" rather than "Loja Central".
        Assert.Single(await search.SearchAsync("\"loja central\"", at.AddHours(-1), at.AddHours(1), null, 10));
        Assert.Single(await search.SearchAsync("promo", at.AddHours(-1), at.AddHours(1), a.Id, 10));
        // Each input counts one "loja" hit inside the period, and the expected order is input a,
        // then input b.
        Assert.Equal([(a.Id, 1), (b.Id, 1)], (await search.CountByInputAsync("loja", at.AddHours(-1), at.AddHours(1))).Select(c => (c.AudioInputId, c.Count)));

        // Entrada desativada sai da busca.
        await using (var db = t.NewContext())
        {
            var row = db.AudioInputs.Single(i => i.Id == b.Id);
            row.IsActive = false;
            await db.SaveChangesAsync();
        }
        // After input b is deactivated, both the search and the plain listing keep only input a's
        // segment inside the window.
        Assert.Single(await search.SearchAsync("loja", at.AddHours(-1), at.AddHours(1), null, 10));
        Assert.Single(await search.ListAsync(at.AddHours(-1), at.AddHours(1), null, 10));
    }

    [Fact]
    public void Logs_written_through_log4net_are_read_back_by_day()
    {
        // A new GUID folder per run keeps runs apart, and the finally block removes it even when
        // an assertion fails.
        var folder = Path.Combine(Path.GetTempPath(), "jaltabex-logs-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The entries are read only after this block disposes the provider.
            using (var provider = FileLogging.Initialize(folder))
            {
                var log = provider.CreateLogger("JaltaBex.Teste");
                // The {Input} placeholder is rendered into the stored message, as the first
                // entry's assertion expects.
                log.LogInformation("gravação iniciada em {Input}", "Rádio A");
                log.LogError(new InvalidOperationException("falhou"), "erro no segmento");
            }
            // The expected day is the local calendar date, not the UTC date.
            var today = DateOnly.FromDateTime(DateTime.Now);
            Assert.Equal([today], LogReader.Days(folder));
            var entries = LogReader.ReadDay(today, folder);
            Assert.Equal(2, entries.Count);
            Assert.Equal(("INFO", "JaltaBex.Teste", "gravação iniciada em Rádio A"), (entries[0].Level, entries[0].Source, entries[0].Message));
            Assert.Equal("ERROR", entries[1].Level);
            // A exceção (linhas seguintes) fica na mesma entrada.
            Assert.Contains("System.InvalidOperationException: falhou", entries[1].Message);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Report_publish_settings_are_normalized_validated_and_saved()
    {
        await using var t = await TestDb.CreateAsync();
        t.Services.AddSingleton<ReportPublishSettingsService>();
        var publish = t.Get<ReportPublishSettingsService>();

        // Sem senha (password null): proteger senha é do DPAPI, só no Windows.
        var saved = await publish.SaveAsync(new ReportPublishSettings
        {
            Enabled = true, Protocol = RemoteProtocol.Sftp, Host = "sftp://relatorios.exemplo.com/", Port = 22,
            RemoteFolder = "pasta\\sub\\", WebBaseUrl = "https://exemplo.com/rel/", AutoEnabled = true, AutoTime = new(8, 0),
        }, null);
        Assert.Equal(("relatorios.exemplo.com", "/pasta/sub", "https://exemplo.com/rel"), (saved.Host, saved.RemoteFolder, saved.WebBaseUrl));
        // Ligar o automático marca a última janela vencida como feita: a 1ª execução não recupera o passado.
        Assert.NotNull(saved.AutoLastCycleEndLocal);

        // The trusted fingerprint and the last published URL are stored separately, and GetAsync
        // reads both back.
        await publish.TrustAsync("SHA256:abc");
        await publish.RecordPublishAsync("https://exemplo.com/rel/x.pdf");
        var s = await publish.GetAsync();
        Assert.Equal(("SHA256:abc", "https://exemplo.com/rel/x.pdf"), (s.TrustedFingerprint, s.LastPublishUrl));
        // Trocar o servidor invalida a impressão digital aceita.
        s.Host = "outro.exemplo.com";
        // s is the loaded settings with only the host changed, and saving it clears the
        // fingerprint that was trusted for the old host.
        Assert.Null((await publish.SaveAsync(s, null)).TrustedFingerprint);

        s.Host = "host inválido";
        var ex = await Assert.ThrowsAsync<ArgumentException>(() => publish.SaveAsync(s, null));
        Assert.Equal("Endereço do servidor inválido: \"host inválido\".", ex.Message);
        // The rejected save left the stored host at its previous value, so validation runs before
        // anything is written.
        Assert.Equal("outro.exemplo.com", (await publish.GetAsync()).Host);
    }
}
