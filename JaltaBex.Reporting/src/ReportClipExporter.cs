using JaltaBex.Audio;
using JaltaBex.Core.Entities;

namespace JaltaBex.Reporting;

/// <summary>
/// O <see cref="IClipExporter"/> do programa: grava o trecho em MP3 pela exportação de áudio das
/// gravações da entrada, no bitrate da própria entrada.
/// </summary>
public sealed class ReportClipExporter(AudioExportService export) : IClipExporter
{
    public Task ExportClipAsync(AudioInput input, DateTime startUtc, DateTime endUtc,
        string destinationPath, CancellationToken ct) =>
        export.ExportAsync(input, startUtc, endUtc, destinationPath, input.BitrateKbps, progress: null, ct);
}
