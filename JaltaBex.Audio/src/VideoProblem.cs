namespace JaltaBex.Audio;

/// <summary>
/// Problema da imagem ao vivo de uma entrada com vídeo: nenhum, sem imagem (nenhum quadro chegou),
/// tela preta, imagem congelada, ou quadros que pararam de chegar depois de ter chegado.
/// </summary>
public enum VideoProblem
{
    None = 0,
    NoVideo = 1,
    Black = 2,
    Frozen = 3,
    Stalled = 4,
}
