namespace JaltaBex.Audio;

/// <summary>Acha o <c>ffmpeg.exe</c> que o programa usa.</summary>
public static class FfmpegLocator
{
    /// <summary>O texto do aviso na tela de Gravação quando o FFmpeg não é encontrado.</summary>
    public const string NotFoundMessage =
        "FFmpeg não encontrado. Ele vem com o instalador (pasta \"ffmpeg\" do programa); reinstale o Auditor de Mídia.";

    /// <summary>
    /// O caminho do executável do <c>ffmpeg</c>, ou <see langword="null"/> se ele não está instalado. Primeiro junto
    /// do programa, numa pasta <c>ffmpeg</c>; por último, no <c>PATH</c> do Windows.
    /// </summary>
    public static string? Find()
    {
        // The copy shipped with the program wins over any ffmpeg found on PATH.
        var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
        if (File.Exists(beside))
        {
            return beside;
        }

        // PATH folders are searched in their listed order, and the first ffmpeg.exe found is used.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Trim tolerates spaces around the separators in PATH.
                var exe = Path.Combine(folder.Trim(), "ffmpeg.exe");
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
            catch (ArgumentException)
            {
                // Um caminho mal formado no PATH não derruba a busca.
            }
        }

        return null;
    }
}
