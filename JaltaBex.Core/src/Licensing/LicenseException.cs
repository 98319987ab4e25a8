namespace JaltaBex.Core.Licensing;

/// <summary>Licença recusada ou pedido ao servidor de licenças que não deu certo; a mensagem é para a tela.</summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message)
    {
    }

    public LicenseException(string message, Exception? inner) : base(message, inner)
    {
    }
}
