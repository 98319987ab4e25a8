using System.Collections.Concurrent;
using JaltaBex.Audio;
using JaltaBex.Core.Entities;

namespace JaltaBex.Matching;

/// <summary>
/// Impressões digitais dos spots de referência. O áudio de um spot não muda enquanto ele existe
/// (trocar o áudio passa por <see cref="Invalidate"/>), então a impressão é calculada uma vez,
/// no cadastro ou no primeiro uso, e guardada em memória junto com o hash do arquivo de que veio.
/// </summary>
public sealed class FingerprintService
{
    /// <summary>Taxa em que gravações e spots são decodificados para a impressão.</summary>
    public const int SampleRate = AudioPrint.SampleRate;

    private readonly ConcurrentDictionary<int, (string FileHash, AudioPrint Print)> _spots = new();

    /// <summary>
    /// A impressão do spot, da memória ou calculada do arquivo dele na biblioteca
    /// (<paramref name="spotsRoot"/> + <see cref="Spot.FileName"/>). Testemunhal não tem áudio:
    /// devolve uma impressão vazia.
    /// </summary>
    public async Task<AudioPrint> GetSpotHashesAsync(Spot spot, string spotsRoot, CancellationToken ct = default)
    {
        if (spot.IsLiveRead || string.IsNullOrEmpty(spot.FileName))
            return AudioPrint.Compute([]);
        // The file hash is part of the key, so a spot whose audio was replaced without an
        // Invalidate call is recomputed rather than matched against the old print.
        if (_spots.TryGetValue(spot.Id, out var cached) && cached.FileHash == spot.FileHash)
            return cached.Print;

        var path = Path.Combine(spotsRoot, spot.FileName);
        var print = await Task.Run(() => ComputeFile(path), ct);
        _spots[spot.Id] = (spot.FileHash, print);
        return print;
    }

    /// <summary>Esquece a impressão do spot (áudio trocado, spot apagado).</summary>
    public void Invalidate(int spotId) => _spots.TryRemove(spotId, out _);

    /// <summary>Impressão de amostras mono em <see cref="SampleRate"/>.</summary>
    public static AudioPrint Compute(float[] samples) => AudioPrint.Compute(samples);

    /// <summary>
    /// Impressão de um arquivo de áudio: WAV pelo leitor de WAV do NAudio, os demais formatos pelo
    /// decodificador do sistema (<see cref="AudioDecoder.DecodeMono"/>).
    /// </summary>
    public static AudioPrint ComputeFile(string path) => AudioPrint.Compute(AudioDecoder.DecodeMono(path, SampleRate));
}
