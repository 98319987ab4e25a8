/*
 * Keeps the login-protection data as JSON, encrypted with Windows DPAPI in machine scope, in a
 * single file. Read reports Missing, Unreadable or Ok. Write replaces the file through a temporary
 * copy, and Delete removes it. A missing file is reported as Missing even off Windows, but reading
 * or writing an existing file there throws.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JaltaBex.Data;

/// <summary>
/// O arquivo de proteção do login (acesso.dat na pasta de dados), cifrado com o DPAPI do Windows
/// no escopo da máquina. Fora do Windows recusa, como o <see cref="SecretProtector"/>.
/// </summary>
public sealed class DpapiAccessGuard(string? file = null) : IAccessGuard
{
    /// <summary>
    /// These bytes are mixed into every Protect and Unprotect call, so changing them makes files
    /// already written fail to decrypt, and Read then returns Unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "JaltaBex.AccessGuard.v1"u8.ToArray();

    private readonly string _file = file ?? Path.Combine(DataPaths.AppDataFolder, "acesso.dat");

    public AccessGuardRead Read()
    {
        if (!File.Exists(_file)) return new AccessGuardRead(AccessGuardReadStatus.Missing, null);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("A proteção do login está disponível só no Windows.");
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(_file), Entropy, DataProtectionScope.LocalMachine);
            var data = JsonSerializer.Deserialize<AccessGuardData>(raw);
            // A file whose JSON is the literal null deserializes to null and is treated as
            // Unreadable, not Ok.
            return data is null
                ? new AccessGuardRead(AccessGuardReadStatus.Unreadable, null)
                : new AccessGuardRead(AccessGuardReadStatus.Ok, data);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return new AccessGuardRead(AccessGuardReadStatus.Unreadable, null);
        }
    }

    public void Write(AccessGuardData data)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("A proteção do login está disponível só no Windows.");
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var raw = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), Entropy, DataProtectionScope.LocalMachine);
        var temp = _file + ".tmp";
        // Writing to a side file and then renaming it over the target keeps a crash mid-write from
        // leaving a truncated file behind.
        File.WriteAllBytes(temp, raw);
        File.Move(temp, _file, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(_file)) File.Delete(_file);
    }
}
