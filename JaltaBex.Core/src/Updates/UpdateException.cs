namespace JaltaBex.Core.Updates;

/// <summary>Atualização recusada (manifesto sem assinatura válida, instalador que não confere); a mensagem é para a tela.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner) : base(message, inner)
    {
    }
}
