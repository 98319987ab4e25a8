using System.Security.Cryptography;

namespace JaltaBex.Core.Access;

/// <summary>
/// Código de recuperação em quatro blocos de letras e dígitos fáceis de ler.
/// </summary>
public static class RecoveryCode
{
    // Sem O/0 nem I/1/l: código que se digita de memória (ou escreve num bilhete) sem errar
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Gera um código de 16 caracteres em quatro blocos: AB3K-WT7M-92XF-PQ4R.</summary>
    public static string New() => string.Join('-', Enumerable.Range(0, 4)
        .Select(_ => RandomNumberGenerator.GetString(Alphabet, 4)));

    /// <summary>
    /// Aceita como foi ditado: com ou sem traço, com espaços ou em minúsculas.
    /// Devolve a forma canônica para verificar, ou null quando não é um código nosso.
    /// </summary>
    public static string? Normalize(string? typed)
    {
        if (typed is null) return null;
        // Spaces and dashes are ignored, so "ab3k wt7m 92xf pq4r" is accepted.
        char[] chars = typed.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray();
        if (chars.Length != 16 || chars.Any(c => !Alphabet.Contains(c))) return null;
        var s = new string(chars);
        // Rebuilds the dashed form that New produces, so codes compare equal.
        return $"{s[..4]}-{s.Substring(4, 4)}-{s.Substring(8, 4)}-{s[12..]}";
    }
}
