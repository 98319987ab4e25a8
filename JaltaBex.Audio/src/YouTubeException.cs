namespace JaltaBex.Audio;

/// <summary>Falha ao resolver uma live do YouTube, com o motivo.</summary>
public sealed class YouTubeException(YouTubeProblem problem, string message) : Exception(message)
{
    public YouTubeProblem Problem { get; } = problem;
}
