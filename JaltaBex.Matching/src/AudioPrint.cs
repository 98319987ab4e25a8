namespace JaltaBex.Matching;

/// <summary>
/// Impressão digital de um áudio mono em <see cref="SampleRate"/>: marcos do espectrograma
/// (picos de energia por faixa de frequência) ligados aos pares. Cada par vira um hash de 24 bits
/// (frequência do pico âncora, frequência do pico alvo, distância em quadros) guardado com o
/// quadro da âncora. O mesmo trecho de áudio gera os mesmos hashes onde quer que esteja, então
/// achar um spot numa gravação é contar, para cada deslocamento, quantos hashes do spot aparecem
/// na gravação com aquele deslocamento.
/// </summary>
public sealed class AudioPrint
{
    /// <summary>Taxa em que o áudio é analisado (mono). Voz e música bastam até 4 kHz.</summary>
    public const int SampleRate = 8000;

    /// <summary>Amostras por quadro da FFT (128 ms).</summary>
    public const int FrameSize = 1024;

    /// <summary>Passo entre quadros (32 ms): a resolução do instante encontrado.</summary>
    public const int Hop = 256;

    /// <summary>Segundos por quadro.</summary>
    public const double FrameSeconds = (double)Hop / SampleRate;

    // Faixas de frequência (em bins de 7,8 Hz) onde se procura um pico por quadro: ~60 Hz a 4 kHz.
    private static readonly int[] BandEdges = [8, 16, 32, 64, 128, 192, 256, 384, 512];

    // Energia mínima de um pico; abaixo disso o quadro é silêncio e não gera marco.
    private const float MinPower = 1e-2f;

    // Um pico só vale se for o maior da sua faixa nos quadros vizinhos (±2).
    private const int TimeNeighbourhood = 2;

    // Cada âncora liga-se aos próximos picos até esta distância, no máximo FanOut deles.
    private const int MaxPairFrames = 63;
    private const int FanOut = 5;

    private AudioPrint(int[] hashes, int[] frames, int frameCount)
    {
        Hashes = hashes;
        Frames = frames;
        FrameCount = frameCount;
    }

    /// <summary>Os hashes, na ordem dos quadros das âncoras.</summary>
    public int[] Hashes { get; }

    /// <summary>O quadro da âncora de cada hash.</summary>
    public int[] Frames { get; }

    /// <summary>Quadros analisados (a duração em passos de <see cref="Hop"/>).</summary>
    public int FrameCount { get; }

    public int Count => Hashes.Length;

    public double DurationSeconds => FrameCount * FrameSeconds;

    /// <summary>Calcula a impressão de amostras mono em <see cref="SampleRate"/>.</summary>
    public static AudioPrint Compute(ReadOnlySpan<float> samples)
    {
        var frameCount = samples.Length < FrameSize ? 0 : (samples.Length - FrameSize) / Hop + 1;
        var bands = BandEdges.Length - 1;
        // Pico de cada faixa por quadro: bin e energia.
        var peakBin = new int[frameCount * bands];
        var peakPower = new float[frameCount * bands];

        var window = Hann();
        var re = new float[FrameSize];
        var im = new float[FrameSize];
        for (var f = 0; f < frameCount; f++)
        {
            var frame = samples.Slice(f * Hop, FrameSize);
            for (var i = 0; i < FrameSize; i++) { re[i] = frame[i] * window[i]; im[i] = 0; }
            Fft(re, im);
            var frameMax = 0f;
            for (var k = 0; k <= FrameSize / 2; k++)
            {
                re[k] = re[k] * re[k] + im[k] * im[k];
                frameMax = Math.Max(frameMax, re[k]);
            }
            for (var b = 0; b < bands; b++)
            {
                // Só um pico de verdade vale: máximo local no espectro e não mais que 40 dB abaixo do
                // maior do quadro. Sem isso, uma faixa sem som dá como "pico" o vazamento do tom da
                // faixa ao lado, sempre no mesmo bin, e esses marcos coincidem entre áudios diferentes.
                int best = -1; float bestPower = 0;
                for (var k = BandEdges[b]; k < BandEdges[b + 1]; k++)
                {
                    var p = re[k];
                    if (p > bestPower && p >= re[k - 1] && p >= re[k + 1]) { bestPower = p; best = k; }
                }
                if (bestPower < frameMax * 1e-4f) bestPower = 0;
                peakBin[f * bands + b] = best;
                peakPower[f * bands + b] = bestPower;
            }
        }

        // Marcos: o pico da faixa que também é o maior da faixa nos quadros vizinhos.
        var peaks = new List<(int Frame, int Bin)>();
        for (var f = 0; f < frameCount; f++)
        for (var b = 0; b < bands; b++)
        {
            var p = peakPower[f * bands + b];
            if (p < MinPower) continue;
            var isMax = true;
            for (var d = -TimeNeighbourhood; d <= TimeNeighbourhood && isMax; d++)
            {
                var g = f + d;
                if (d == 0 || g < 0 || g >= frameCount) continue;
                var q = peakPower[g * bands + b];
                // Empate conta para o quadro anterior, para um tom contínuo não virar um marco por quadro.
                if (q > p || (q == p && d < 0)) isMax = false;
            }
            if (isMax) peaks.Add((f, peakBin[f * bands + b]));
        }

        var hashes = new List<int>(peaks.Count * FanOut);
        var frames = new List<int>(peaks.Count * FanOut);
        for (var i = 0; i < peaks.Count; i++)
        {
            var (t1, k1) = peaks[i];
            var paired = 0;
            for (var j = i + 1; j < peaks.Count && paired < FanOut; j++)
            {
                var (t2, k2) = peaks[j];
                var dt = t2 - t1;
                if (dt == 0) continue;
                if (dt > MaxPairFrames) break;
                hashes.Add(((k1 & 511) << 15) | ((k2 & 511) << 6) | (dt & 63));
                frames.Add(t1);
                paired++;
            }
        }
        return new AudioPrint(hashes.ToArray(), frames.ToArray(), frameCount);
    }

    /// <summary>
    /// Procura este áudio (o spot) dentro de <paramref name="recording"/>. Devolve as ocorrências
    /// com pelo menos <paramref name="minVotes"/> hashes alinhados, da mais forte para a mais fraca,
    /// no máximo <paramref name="maxResults"/>, separadas por pelo menos <paramref name="minSeparationFrames"/>.
    /// </summary>
    public List<PrintMatch> FindIn(AudioPrint recording, int maxResults = 1, int? minSeparationFrames = null, int? minVotes = null)
    {
        var found = new List<PrintMatch>();
        if (Count == 0 || recording.Count == 0) return found;

        var index = new Dictionary<int, List<int>>(recording.Count);
        for (var i = 0; i < recording.Count; i++)
        {
            if (!index.TryGetValue(recording.Hashes[i], out var list)) index[recording.Hashes[i]] = list = [];
            list.Add(recording.Frames[i]);
        }

        // Votos por deslocamento (quadro da gravação − quadro do spot), deslocados para índice ≥ 0.
        var shift = FrameCount;
        var votes = new int[recording.FrameCount + FrameCount + 1];
        for (var i = 0; i < Count; i++)
        {
            if (!index.TryGetValue(Hashes[i], out var list)) continue;
            foreach (var t in list)
            {
                var o = t - Frames[i] + shift;
                if (o >= 0 && o < votes.Length) votes[o]++;
            }
        }

        // Um quadro de folga de cada lado: o spot raramente cai alinhado à grade de quadros.
        var smooth = new int[votes.Length];
        for (var o = 0; o < votes.Length; o++)
            smooth[o] = votes[o] + (o > 0 ? votes[o - 1] : 0) + (o + 1 < votes.Length ? votes[o + 1] : 0);

        var threshold = minVotes ?? Math.Max(10, (int)Math.Ceiling(Count * 0.01));
        var separation = minSeparationFrames ?? Math.Max(1, FrameCount / 2);
        var taken = new bool[votes.Length];
        while (found.Count < maxResults)
        {
            int best = -1, bestVotes = threshold - 1;
            for (var o = 0; o < smooth.Length; o++)
                if (!taken[o] && smooth[o] > bestVotes) { bestVotes = smooth[o]; best = o; }
            if (best < 0) break;
            // O pico exato dentro da folga: o deslocamento com mais votos.
            var exact = best;
            if (best > 0 && votes[best - 1] > votes[exact]) exact = best - 1;
            if (best + 1 < votes.Length && votes[best + 1] > votes[exact]) exact = best + 1;
            found.Add(Describe(exact - shift, bestVotes, index));
            for (var o = Math.Max(0, best - separation); o <= Math.Min(votes.Length - 1, best + separation); o++)
                taken[o] = true;
        }
        return found;
    }

    /// <summary>
    /// Cobertura: fração dos segundos do spot (que têm marcos) com algum hash achado no
    /// deslocamento; confiança: fração dos hashes do spot achados.
    /// </summary>
    private PrintMatch Describe(int offsetFrames, int votes, Dictionary<int, List<int>> index)
    {
        var framesPerSecond = (int)Math.Round(1 / FrameSeconds);
        var seconds = FrameCount / framesPerSecond + 1;
        var withHashes = new bool[seconds];
        var covered = new bool[seconds];
        var matched = 0;
        for (var i = 0; i < Count; i++)
        {
            var s = Frames[i] / framesPerSecond;
            withHashes[s] = true;
            if (!index.TryGetValue(Hashes[i], out var list)) continue;
            var target = Frames[i] + offsetFrames;
            if (list.Exists(t => Math.Abs(t - target) <= 1)) { covered[s] = true; matched++; }
        }
        var total = withHashes.Count(x => x);
        var coverage = total == 0 ? 0 : (double)covered.Count(x => x) / total;
        return new PrintMatch(offsetFrames, votes, coverage, Math.Min(1, (double)matched / Count));
    }

    private static float[] Hann()
    {
        var w = new float[FrameSize];
        for (var i = 0; i < FrameSize; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FrameSize - 1)));
        return w;
    }

    /// <summary>FFT radix-2 no lugar (tamanho potência de 2).</summary>
    private static void Fft(float[] re, float[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            float wr = (float)Math.Cos(ang), wi = (float)Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    var xr = re[b] * cr - im[b] * ci;
                    var xi = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - xr; im[b] = im[a] - xi;
                    re[a] += xr; im[a] += xi;
                    var ncr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = ncr;
                }
            }
        }
    }
}

/// <summary>
/// Uma ocorrência do spot na gravação: o deslocamento (em quadros de <see cref="AudioPrint.Hop"/>)
/// do início do spot em relação ao início da gravação, os hashes alinhados, a cobertura
/// (fração dos segundos do spot achados) e a confiança (fração dos hashes do spot achados).
/// </summary>
public readonly record struct PrintMatch(int OffsetFrames, int Votes, double Coverage, double Confidence)
{
    public double OffsetSeconds => OffsetFrames * AudioPrint.FrameSeconds;
}
