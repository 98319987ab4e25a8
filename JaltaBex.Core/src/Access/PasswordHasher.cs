using System.Security.Cryptography;
using System.Text;

namespace JaltaBex.Core.Access;

/// <summary>
/// PBKDF2 com o que o .NET tem de graça (sem BCrypt nem Argon2): o hash, o salt e o
/// número de iterações vão separados.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// A default only; each record stores its own count, so changing this does not invalidate old
    /// hashes.
    /// </summary>
    public const int DefaultIterations = 210000;
    public const int MinimumLength = 8;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>Gera hash e salt em Base64.</summary>
    public static Hashed Hash(string secret, int iterations = DefaultIterations)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Derive(secret, salt, iterations);
        return new Hashed(Convert.ToBase64String(hash), Convert.ToBase64String(salt), iterations);
    }

    public static bool Verify(string secret, string hash, string salt, int iterations)
    {
        // A missing hash or salt, or a non-positive iteration count, is a failed login, not an
        // exception.
        if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt) || iterations <= 0) return false;
        try
        {
            // A stored hash of another length simply fails FixedTimeEquals.
            byte[] expected = Convert.FromBase64String(hash);
            byte[] actual = Derive(secret, Convert.FromBase64String(salt), iterations);
            // comparação de tempo constante: não vaza onde o hash digitado difere
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false; // registro corrompido não entra
        }
    }

    /// <summary>Regra de senha das contas. Null quando pode seguir.</summary>
    public static string? Problem(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
            return $"A senha precisa ter pelo menos {MinimumLength} caracteres.";
        // Length is counted in UTF-16 characters.
        if (password.Length > 128) return "A senha pode ter no máximo 128 caracteres.";
        // Leading or trailing whitespace is refused so that a copied password with a stray space
        // is not saved.
        if (password.Trim().Length != password.Length)
            return "A senha não pode começar nem terminar com espaço.";
        return null;
    }

    private static byte[] Derive(string secret, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, iterations,
            HashAlgorithmName.SHA256, HashBytes);

    public sealed record Hashed(string Hash, string Salt, int Iterations);
}
