using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JaltaBex.Core.Updates;

/// <summary>
/// A assinatura digital (Authenticode) do instalador baixado, conferida contra os certificados do fabricante
/// em <see cref="UpdateKeys.PublisherThumbprints"/> antes de executá-lo.
/// </summary>
public static class InstallerSignature
{
    /// <summary>null quando o instalador é assinado por um certificado do fabricante; senão, o motivo da recusa.</summary>
    public static string? Problem(string path)
    {
        X509Certificate2 certificate;
        try
        {
#pragma warning disable SYSLIB0057
            using var signer = X509Certificate.CreateFromSignedFile(path);
            certificate = new X509Certificate2(signer);
#pragma warning restore SYSLIB0057
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or IOException)
        {
            return "O instalador não tem assinatura digital válida.";
        }
        using (certificate)
        {
            if (!UpdateKeys.PublisherThumbprints.Contains(certificate.Thumbprint, StringComparer.OrdinalIgnoreCase))
            {
                return $"O instalador é assinado por \"{certificate.GetNameInfo(X509NameType.SimpleName, false)}\", não pelo fabricante.";
            }
        }
        return null;
    }
}
