using System.Linq;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// CNPJ: 14 dígitos com dois verificadores (módulo 11, pesos).
/// </summary>
public static class Cnpj
{
    /// <summary>Só os 14 dígitos se válidos; sem pontuação ou com erro, nada.</summary>
    public static string? Clean(string? value)
    {
        // Punctuation is dropped before counting, so "12.345.678/0001-95" and the bare digits are
        // both accepted. Null is treated as no digits.
        var digitos = new string((value ?? "").Where(char.IsAsciiDigit).ToArray());
        // Repeated digits such as fourteen ones pass the modulo check, so they are rejected here.
        if (digitos.Length != 14 || digitos.Distinct().Count() == 1)
        {
            return null;
        }

        int[] pesos1 = [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        int[] pesos2 = [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        return Dv(digitos, pesos1, 12) && Dv(digitos, pesos2, 13) ? digitos : null;
    }

    /// <summary>XX.XXX.XXX/XXXX-XX. Se a entrada não preenche 14 dígitos, volta com os dígitos crus.</summary>
    public static string Format(string digits) => digits.Length == 14
        ? $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}"
        : digits;

    /// <summary>
    /// Checks digit n against the weighted sum of the n digits before it. Example: a remainder of 0
    /// or 1 gives digit 0, and a remainder of 4 gives digit 7.
    /// </summary>
    internal static bool Dv(string d, int[] w, int n)
    {
        var soma = 0;
        for (var i = 0; i < n; i++)
        {
            soma += (d[i] - '0') * w[i];
        }

        var resto = soma % 11;
        var v = resto < 2 ? 0 : 11 - resto;
        return d[n] - '0' == v;
    }
}
