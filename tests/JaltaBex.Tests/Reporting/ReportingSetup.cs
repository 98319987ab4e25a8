using System.Diagnostics;
using JaltaBex.Audio;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;
using JaltaBex.Data;
using JaltaBex.Reporting;
using JaltaBex.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Reporting;

/// <summary>
/// Os serviços de relatório registrados como em App.BuildHost, sobre o banco do <see cref="TestDb"/>, com as
/// pastas de gravações e exportações dentro da pasta do teste.
/// </summary>
static class ReportingSetup
{
    /// <summary>No lugar do IntegrityAnchorService do App (WPF): só o identificador público que a prova leva.</summary>
    sealed class FixedIdentity : ISealIdentity
    {
        public string PublicId => "teste-0001";
    }

    public static async Task<TestDb> CreateAsync()
    {
        var t = await TestDb.CreateAsync();
        var s = t.Services;
        s.AddLogging();
        s.AddSingleton<ScheduleService>();
        s.AddSingleton<InputService>();
        s.AddSingleton<SettingsService>();
        s.AddSingleton<AudioExportService>();
        s.AddSingleton<ReportService>();
        s.AddSingleton<TranscriptReportService>();
        s.AddSingleton<SpotReportService>();
        s.AddSingleton<ReportPublishSettingsService>();
        s.AddSingleton<IRemoteFolderFactory, RemoteFolderFactory>();
        s.AddSingleton<IClipExporter, ReportClipExporter>();
        s.AddSingleton<ReportPublisher>();
        s.AddSingleton<AutoReportService>();
        s.AddSingleton<ISealIdentity, FixedIdentity>();
        s.AddSingleton<SealProofService>();
        s.AddSingleton<SealPackageBuilder>();

        var settings = t.Get<SettingsService>();
        var app = await settings.GetAsync();
        app.RecordingsRoot = Path.Combine(t.Folder, "gravacoes");
        app.ExportsRoot = Path.Combine(t.Folder, "exportacoes");
        await settings.SaveAsync(app);
        return t;
    }

    /// <summary>Um horário da grade com o resultado da auditoria.</summary>
    public static async Task<ScheduleItem> AddAuditedAsync(this TestDb t, AudioInput input, Spot spot, DateTime local,
        AuditStatus status, double? offset = null, string? message = null)
    {
        await using var db = t.NewContext();
        var utc = local.ToUniversalTime();
        var item = new ScheduleItem { AudioInputId = input.Id, SpotId = spot.Id, ScheduledUtc = utc, ToleranceSeconds = 30 };
        item.Result = new AuditResult
        {
            Status = status,
            DetectedUtc = offset is { } o ? utc.AddSeconds(o) : null,
            OffsetSeconds = offset,
            Coverage = offset is null ? null : 1.0,
            RecordedFraction = 1,
            Message = message,
        };
        db.ScheduleItems.Add(item);
        await db.SaveChangesAsync();
        return item;
    }

    /// <summary>Roda um programa do sistema e devolve a saída; falha o teste se ele falhar.</summary>
    public static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(30_000)) { p.Kill(true); throw new TimeoutException(file + " não terminou."); }
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} saiu com {p.ExitCode}: {error.Result}");
        return output.Result;
    }

    /// <summary>O texto do PDF (pdftotext, do poppler-utils).</summary>
    public static string PdfText(string path) => Run("pdftotext", "-layout", path, "-");

    /// <summary>
    /// A pasta de fontes do Windows que o WindowsFontResolver lê (Environment.SpecialFolder.Fonts), montada aqui
    /// com as fontes métricas-compatíveis do Debian (fonts-liberation) sob os nomes que ele procura.
    /// </summary>
    public static void InstallFonts()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify);
        Assert.False(string.IsNullOrEmpty(folder), "Sem pasta de fontes neste sistema.");
        const string liberation = "/usr/share/fonts/truetype/liberation";
        Assert.True(Directory.Exists(liberation), "Instale o pacote fonts-liberation (apt-get install -y fonts-liberation).");
        Directory.CreateDirectory(folder);
        foreach (var (name, source) in new[]
                 {
                     ("arial.ttf", "LiberationSans-Regular.ttf"), ("arialbd.ttf", "LiberationSans-Bold.ttf"),
                     ("ariali.ttf", "LiberationSans-Italic.ttf"), ("arialbi.ttf", "LiberationSans-BoldItalic.ttf"),
                 })
        {
            var target = Path.Combine(folder, name);
            if (!File.Exists(target)) File.Copy(Path.Combine(liberation, source), target);
        }
    }
}
