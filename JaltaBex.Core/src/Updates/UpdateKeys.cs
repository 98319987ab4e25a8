using System.Security.Cryptography;
using JaltaBex.Core.Licensing;

namespace JaltaBex.Core.Updates;

/// <summary>
/// As chaves do fabricante para as atualizações: a que assina o manifesto e os certificados que assinam o
/// instalador.
/// </summary>
/// <remarks>
/// A chave pública e os certificados da Calrevik Digital não estão neste código-fonte, e nenhum é inventado no
/// lugar deles: o verificador recusa toda assinatura e a lista de certificados é vazia, de modo que nenhum
/// manifesto é aceito e nenhum instalador é executado.
/// </remarks>
public static class UpdateKeys
{
    /// <summary>Verificador ECDSA do manifesto. Sem a chave pública do fabricante, recusa todas as assinaturas.</summary>
    public static ECDsa CreateVerifier() => new LicenseKeys.RefusingVerifier();

    /// <summary>Impressões digitais (SHA-1, hexadecimal) dos certificados de assinatura de código do fabricante. Ausentes: vazia.</summary>
    public static IReadOnlyCollection<string> PublisherThumbprints { get; } = [];
}
