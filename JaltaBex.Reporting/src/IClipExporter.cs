using JaltaBex.Core.Entities;

namespace JaltaBex.Reporting;

/// <summary>Extrai um trecho de áudio de uma entrada.</summary>
public interface IClipExporter
{
    /// <summary>Salva o trecho entre <paramref name="startUtc"/> e <paramref name="endUtc"/> em <paramref name="destinationPath"/>.</summary>
    Task ExportClipAsync(AudioInput input, DateTime startUtc, DateTime endUtc,
        string destinationPath, CancellationToken ct);
}
