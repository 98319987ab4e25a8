using System.Globalization;
using System.Threading.Channels;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.Integrity;

namespace JaltaBex.Audio;

/// <summary>
/// Recolhe o vídeo que o FFmpeg grava na pasta de preparo (<see cref="RecordingPaths.VideoStagingFolder"/>):
/// cada segmento de um minuto listado no CSV vai para <c>{entrada}/{dia}/video/{HH-mm}.ts</c> e para a
/// fila de persistência; as miniaturas vão para <c>{entrada}/{dia}/thumbs/</c>.
/// </summary>
public sealed class VideoSegmentWriter
{
    private const string NameFormat = "yyyyMMdd-HHmmss";
    /// <summary>Uma miniatura mais nova que isto pode estar sendo escrita.</summary>
    private static readonly TimeSpan ThumbnailSettle = TimeSpan.FromSeconds(2);

    private readonly AudioInput _input;
    private readonly string _recordingsRoot;
    private readonly ChannelWriter<VideoSegment> _sink;
    private readonly TimeProvider _time;
    private string? _list;
    private int _done;
    private bool _first = true;

    public VideoSegmentWriter(AudioInput input, string recordingsRoot, ChannelWriter<VideoSegment> sink, TimeProvider time)
    {
        _input = input;
        _recordingsRoot = recordingsRoot;
        _sink = sink;
        _time = time;
        StagingFolder = Path.Combine(recordingsRoot, input.FolderName, RecordingPaths.VideoStagingFolder);
        Clock = new StreamClock(time);
    }

    public string StagingFolder { get; }

    /// <summary>O relógio da stream, dividido com as peças de áudio da mesma conexão.</summary>
    public StreamClock Clock { get; }

    /// <summary>Quando o vídeo começou de fato (do log do FFmpeg): o primeiro segmento não começa antes.</summary>
    public Func<DateTime?>? FirstVideoUtc { get; set; }

    /// <summary>Os horários vêm dos tempos da stream pelo <see cref="Clock"/>, não do nome dos arquivos.</summary>
    public bool StreamTimes { get; set; }

    /// <summary>A última miniatura recolhida (caminho completo).</summary>
    public string? LatestThumbnail { get; private set; }

    /// <summary>Prepara a pasta e devolve o CSV da lista de segmentos desta conexão, para o FFmpeg.</summary>
    public string Begin()
    {
        Directory.CreateDirectory(StagingFolder);
        _list = Path.Combine(StagingFolder, $"lista-{_time.GetUtcNow().UtcDateTime:yyyyMMddHHmmssfff}.csv");
        _done = 0;
        _first = true;
        return _list;
    }

    /// <summary>Move os segmentos fechados e as miniaturas prontas para as pastas do dia.</summary>
    public void Poll() => Collect(final: false);

    /// <summary>Recolhe tudo o que restou depois que o FFmpeg saiu.</summary>
    public void Finish()
    {
        Collect(final: true);
        if (_list is not null && File.Exists(_list)) File.Delete(_list);
        _list = null;
    }

    private void Collect(bool final)
    {
        if (_list is not null && File.Exists(_list))
        {
            string[] lines;
            using (var stream = new FileStream(_list, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (; _done < lines.Length; _done++)
            {
                string[] parts = lines[_done].Split(',');
                if (parts.Length < 3
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                    || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double end))
                    continue;
                string file = Path.Combine(StagingFolder, parts[0]);
                if (!File.Exists(file)) continue;
                DateTime startUtc = StreamTimes ? Clock.ToUtc(start, end) : NameTimeUtc(file) ?? _time.GetUtcNow().UtcDateTime.AddSeconds(start - end);
                Move(file, startUtc, startUtc.AddSeconds(Math.Max(0, end - start)));
            }
        }

        foreach (string jpg in Directory.Exists(StagingFolder) ? Directory.GetFiles(StagingFolder, "*.jpg").Order().ToArray() : [])
        {
            if (!final && _time.GetUtcNow().UtcDateTime - File.GetLastWriteTimeUtc(jpg) < ThumbnailSettle) continue;
            if (NameTimeUtc(jpg) is not DateTime utc)
            {
                File.Delete(jpg);
                continue;
            }
            string target = Path.Combine(_recordingsRoot, RecordingPaths.ThumbnailRelativePath(_input.FolderName, utc.ToLocalTime()));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(jpg, target, overwrite: true);
            LatestThumbnail = target;
        }
    }

    private void Move(string file, DateTime startUtc, DateTime endUtc)
    {
        if (_first && FirstVideoUtc?.Invoke() is DateTime first && first > startUtc && first < endUtc) startUtc = first;
        _first = false;
        DateTime local = startUtc.ToLocalTime();
        string relative;
        for (int index = 0; ; index = index == 0 ? 2 : index + 1)
        {
            relative = RecordingPaths.VideoSegmentRelativePath(_input.FolderName, local, index);
            if (!File.Exists(Path.Combine(_recordingsRoot, relative))) break;
        }
        string target = Path.Combine(_recordingsRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(file, target);
        _sink.TryWrite(new VideoSegment
        {
            AudioInputId = _input.Id,
            StartUtc = startUtc,
            EndUtc = endUtc,
            RelativePath = relative,
            SizeBytes = new FileInfo(target).Length,
            Status = SegmentStatus.Available,
            Sha256 = Seal.FileSha256(target),
        });
    }

    /// <summary>O horário local do nome <c>yyyyMMdd-HHmmss</c> que o FFmpeg deu ao arquivo, em UTC.</summary>
    private static DateTime? NameTimeUtc(string path) =>
        DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), NameFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out DateTime local) ? local.ToUniversalTime() : null;
}
