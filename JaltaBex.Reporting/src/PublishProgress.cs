namespace JaltaBex.Reporting;

/// <summary>Instantâneo da etapa da publicação (baixar relatórios, publicar, atualizar índice).</summary>
public readonly record struct PublishProgress(string Stage, int Done, int Total);
