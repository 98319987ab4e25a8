using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Reporting;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace JaltaBex.Tests.Reporting;

public class PublishingTests(LoopbackServers servers) : IClassFixture<LoopbackServers>
{
    static readonly DateOnly Day = new(2026, 3, 10);

    /// <summary>Guarda cada etapa na hora (o Progress&lt;T&gt; postaria depois).</summary>
    sealed class Steps : IProgress<PublishProgress>
    {
        public List<PublishProgress> All { get; } = [];
        public void Report(PublishProgress value) { lock (All) All.Add(value); }
    }

    [Fact]
    public async Task Publisher_uploads_report_and_index_over_ftp_and_sftp_and_refused_login_is_explained()
    {
        await using var t = await ReportingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Centro");
        var spot = await t.AddSpotAsync(input.Id, "PADARIA");
        await t.AddAuditedAsync(input, spot, Day.ToDateTime(new TimeOnly(8, 0)), AuditStatus.NotAired);
        var store = t.Get<ReportPublishSettingsService>();
        var publisher = t.Get<ReportPublisher>();
        var request = new ReportRequest(Day, Day);

        // FTP (login anônimo: sem usuário).
        await store.SaveAsync(new ReportPublishSettings
        {
            Enabled = true, Protocol = RemoteProtocol.Ftp, Host = "127.0.0.1", Port = servers.FtpPort,
            RemoteFolder = "/publicacao", WebBaseUrl = "https://exemplo.example/relatorios", RetentionDays = 30,
        }, null);
        var steps = new Steps();
        var ftp = await publisher.PublishAsync(request, steps, CancellationToken.None);
        var remote = Path.Combine(servers.FtpFolder, "publicacao");
        Assert.Contains("Spot PADARIA", await File.ReadAllTextAsync(Path.Combine(remote, ftp.Package.Name, "index.html")));
        Assert.Contains($"href=\"{ftp.Package.Name}/index.html\"", await File.ReadAllTextAsync(Path.Combine(remote, "index.html")));
        Assert.Equal($"https://exemplo.example/relatorios/{ftp.Package.Name}/index.html", ftp.Url);
        Assert.Null(ftp.IndexError);
        // The local package folder is removed after upload.
        Assert.False(Directory.Exists(ftp.Package.Folder));
        Assert.Equal(["Extraindo os trechos de áudio", "Conectando ao servidor", "Enviando ao servidor", "Atualizando o índice dos relatórios"],
            steps.All.Select(s => s.Stage).Distinct());
        Assert.NotNull((await store.GetAsync()).LastPublishUtc);

        var wrong = await store.GetAsync();
        wrong.Username = "ninguem";
        var refused = await Assert.ThrowsAsync<RemoteException>(() => publisher.TestAsync(wrong, "errada", CancellationToken.None));
        // Over FTP the server's reply code is shown; over SFTP (below) there is none.
        Assert.Equal("Usuário ou senha incorretos (530).", refused.Message);

        // SFTP: a 1ª conexão pede o aceite da chave do servidor; aceita, publica.
        await store.SaveAsync(new ReportPublishSettings
        {
            Enabled = true, Protocol = RemoteProtocol.Sftp, Host = "127.0.0.1", Port = servers.SshPort, Username = "relatorios",
            RemoteFolder = servers.SftpFolder + "/publicacao", RetentionDays = 30,
        }, null);
        // The first SFTP connection stops with the server fingerprint, and nothing is published
        // until TrustAsync stores it.
        var trust = await Assert.ThrowsAsync<RemoteTrustException>(() => publisher.PublishAsync(request, null, CancellationToken.None));
        Assert.Equal(servers.SshFingerprint, trust.Fingerprint);
        await store.TrustAsync(trust.Fingerprint);
        var sftp = await publisher.PublishAsync(request, null, CancellationToken.None);
        remote = Path.Combine(servers.SftpFolder, "publicacao");
        Assert.Contains("Spot PADARIA", await File.ReadAllTextAsync(Path.Combine(remote, sftp.Package.Name, "index.html")));
        Assert.Contains($"href=\"{sftp.Package.Name}/index.html\"", await File.ReadAllTextAsync(Path.Combine(remote, "index.html")));

        var blocked = await store.GetAsync();
        blocked.Username = "bloqueado";
        refused = await Assert.ThrowsAsync<RemoteException>(() => publisher.TestAsync(blocked, "errada", CancellationToken.None));
        Assert.Equal("Usuário ou senha incorretos.", refused.Message);
    }

    [Fact]
    public async Task Auto_report_publishes_the_due_cycle_and_records_it_or_records_the_error_and_raises_failed()
    {
        await using var t = await ReportingSetup.CreateAsync();
        var input = await t.AddInputAsync("Rádio Centro");
        var spot = await t.AddSpotAsync(input.Id, "PADARIA");
        var now = DateTime.Now;
        // One hour before now makes today's cycle already due.
        var time = TimeOnly.FromDateTime(now.AddHours(-1));
        var cycleEnd = ReportSchedule.LatestDueCycleEnd(now, time);
        // Two hours before the cycle end falls inside the 24 h cycle.
        await t.AddAuditedAsync(input, spot, cycleEnd.AddHours(-2), AuditStatus.NotAired);
        var store = t.Get<ReportPublishSettingsService>();
        var form = new ReportPublishSettings
        {
            Enabled = true, Protocol = RemoteProtocol.Ftp, Host = "127.0.0.1", Port = servers.FtpPort,
            RemoteFolder = "/automatico", RetentionDays = 30, AutoEnabled = true, AutoTime = time,
        };
        // Ligar o automático dá o último ciclo por enviado; volta-se o marcador um dia para ele vencer.
        await store.SaveAsync(form, null);
        async Task PreviousCycleSentAsync()
        {
            await using var db = t.NewContext();
            await db.ReportPublish.ExecuteUpdateAsync(u => u.SetProperty(x => x.AutoLastCycleEndLocal, cycleEnd.AddDays(-1)));
        }
        await PreviousCycleSentAsync();
        var auto = t.Get<AutoReportService>();
        string? failed = null;
        auto.Failed += (_, text) => failed = text;

        await auto.StartAsync(CancellationToken.None);
        ReportPublishSettings s;
        // The background service gets up to 60 s, checked every 200 ms.
        var until = DateTime.UtcNow.AddSeconds(60);
        while ((s = await store.GetAsync()).AutoLastCycleEndLocal != cycleEnd && DateTime.UtcNow < until)
            await Task.Delay(200);
        await auto.StopAsync(CancellationToken.None);

        Assert.Equal(cycleEnd, s.AutoLastCycleEndLocal);
        Assert.Null(s.AutoLastError);
        Assert.Null(failed);
        var folder = Assert.Single(Directory.GetDirectories(Path.Combine(servers.FtpFolder, "automatico"), "auditoria_*"));
        var html = await File.ReadAllTextAsync(Path.Combine(folder, "index.html"));
        Assert.Contains("Ciclo de 24 h (relatório automático)", html);
        Assert.Contains("Spot PADARIA", html);
        // Já enviado: nada a fazer até o próximo horário.
        Assert.False(await auto.RunOnceAsync(CancellationToken.None));

        // Servidor fora do ar: o erro fica gravado, o ciclo continua pendente e o aviso sai.
        form.Port = LoopbackServers.FreePort();
        await store.SaveAsync(form, null);
        // Saving marks the cycle as sent again, so the marker is rewound once more.
        await PreviousCycleSentAsync();
        Assert.False(await auto.RunOnceAsync(CancellationToken.None));
        s = await store.GetAsync();
        Assert.Equal("O servidor recusou a conexão nessa porta.", failed);
        Assert.Equal(failed, s.AutoLastError);
        // The marker stays a day back after a failure, so the cycle is still pending.
        Assert.Equal(cycleEnd.AddDays(-1), s.AutoLastCycleEndLocal);
    }
}
