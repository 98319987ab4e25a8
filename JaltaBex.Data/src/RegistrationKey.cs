using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JaltaBex.Data;

/// <summary>
/// Par de chaves EC P-256 que assina licenças. A chave privada fica no arquivo
/// <c>registro.chave</c>, protegida pelo DPAPI do usuário atual, e é gerada no primeiro uso.
/// </summary>
public sealed class RegistrationKey : IDisposable
{
    /// <summary>Nome do arquivo da chave privada.</summary>
    public const string FileName = "registro.chave";

    public bool Created { get; }

    /// <summary>Por que o arquivo da chave falhou ao salvar (quando falhou).</summary>
    public string? SaveError { get; }

    /// <summary>
    /// Extra DPAPI entropy: a file protected with different entropy won't unprotect, so TryLoad
    /// fails and a new key is made.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JaltaBex.Registro.v1");

    /// <summary>
    /// Lazy runs the constructor once, on first use of Default, and shares the same key for the
    /// whole process.
    /// </summary>
    private static readonly Lazy<RegistrationKey> Shared = new(() => new RegistrationKey(
        Path.Combine(DataPaths.AppDataFolder, FileName)));

    public static RegistrationKey Default => Shared.Value;

    public RegistrationKey(string path)
    {
        _key = ECDsa.Create();
        // If loading fails for any reason, a new key replaces the old one, which changes PublicKey
        // for licences signed before.
        if (TryLoad(path, _key))
            return;
        _key.GenerateKey(ECCurve.NamedCurves.nistP256);
        Created = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a temporary file and then moved over the target, so a crash partway never
            // leaves a half-written key file.
            var tmp = path + ".novo";
            File.WriteAllBytes(tmp, ProtectedData.Protect(_key.ExportPkcs8PrivateKey(),
                Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A chave segue usável na memória; só não foi gravada.
            SaveError = ex.Message;
        }
    }

    /// <summary>Chave pública (SubjectPublicKeyInfo) em Base64.</summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>Assina o texto (UTF-8, SHA-256) e devolve a assinatura em Base64.</summary>
    public string Sign(string text)
        => Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(text),
            HashAlgorithmName.SHA256));

    /// <summary>Carrega o arquivo de chave; <c>false</c> = não existe ou não serve.</summary>
    private static bool TryLoad(string path, ECDsa key)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            key.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(path),
                Entropy, DataProtectionScope.CurrentUser), out _);
            // A key that imports but isn't 256 bits is treated as unusable and gets regenerated.
            return key.KeySize == 256; // exige P-256
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Only I/O, access and crypto errors land here; any other exception reaches the
            // constructor's caller.
            return false; // corrompido: recria
        }
    }

    private readonly ECDsa _key;
    public void Dispose() => _key.Dispose();
}
