using System.Security.Cryptography;
using System.Text;


namespace JaltaBex.Data;


/// <summary>
/// Guarda senhas de fonte (stream privado) cifradas com o DPAPI do Windows, no escopo da máquina.
/// Fora do Windows não cifra; o texto protegido por este computador não abre em outro.
/// </summary>
public static class SecretProtector
{
    // O nome do app na entropia separa este texto de outros protegidos na mesma máquina.
    private static readonly byte[] Entropy = "JaltaBex.StreamSource.v1"u8.ToArray();


    public static string Protect(string secret)
    {
        // Protect refuses to run off Windows instead of storing the password in clear text.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Criptografia de senha disponível só no Windows.");
        // Machine scope means any account on this computer can open the text, but no other
        // computer can.
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy,
                                                            DataProtectionScope.LocalMachine));
    }


    /// <summary>Texto aberto, ou nulo quando o conteúdo não é deste computador (ou está corrompido).</summary>
    public static string? Unprotect(string? protectedSecret)
    {
        // Empty input and non-Windows hosts both give null, the same result as an unreadable
        // secret.
        if (string.IsNullOrEmpty(protectedSecret) || !OperatingSystem.IsWindows())
            return null;
        try
        {
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy,
                                              DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
