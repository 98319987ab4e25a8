using System.Security.Cryptography;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// As chaves com que o programa confere o que a Calrevik Digital assina: arquivos de licença, recibos e
/// publicações das âncoras de integridade.
/// </summary>
/// <remarks>
/// A chave pública da Calrevik Digital e o segredo do produto não estão neste código-fonte, e nenhuma chave
/// é inventada no lugar delas. Por isso <see cref="CreateVerifier"/> devolve um verificador que recusa toda
/// assinatura: nenhum arquivo de licença abre (o programa fica na demonstração) e nenhum recibo de âncora
/// confere. Quem tiver as chaves do fabricante as põe aqui.
/// </remarks>
public static class LicenseKeys
{
    /// <summary>Segredo do produto que entra na mensagem assinada da licença. Ausente deste código: vazio.</summary>
    public static byte[] ProductSecret => [];

    /// <summary>Verificador ECDSA das assinaturas do fabricante. Sem a chave pública do fabricante, recusa todas.</summary>
    public static ECDsa CreateVerifier() => new RefusingVerifier();

    /// <summary>
    /// ECDSA sem chave: toda conferência dá falso e nada é assinado. Fica no lugar da chave pública do
    /// fabricante, que este código não tem.
    /// </summary>
    internal sealed class RefusingVerifier : ECDsa
    {
        public RefusingVerifier() => KeySizeValue = 256;

        public override byte[] SignHash(byte[] hash) =>
            throw new CryptographicException("Este verificador não assina.");

        public override bool VerifyHash(byte[] hash, byte[] signature) => false;

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) =>
            CryptographicOperations.HashData(hashAlgorithm, data.AsSpan(offset, count));

        protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm) =>
            CryptographicOperations.HashData(hashAlgorithm, data);
    }
}
