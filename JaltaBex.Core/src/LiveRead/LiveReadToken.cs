namespace JaltaBex.Core.LiveRead;

/// <summary>
/// Uma palavra ou número normalizado, com a posição de onde saiu no texto original.
/// </summary>
/// <param name="Value">Minúsculas sem acento, só letras ou só dígitos ASCII.</param>
/// <param name="Start">Índice do primeiro caractere no texto original.</param>
/// <param name="Length">Quantos caracteres do texto original o token ocupa (acentos combinantes inclusive).</param>
public sealed record LiveReadToken(string Value, int Start, int Length)
{
    /// <summary>Número: o valor é só de dígitos, e números juntos se fundem ("19 90" → "1990").</summary>
    public bool IsNumber => Value.Length > 0 && char.IsAsciiDigit(Value[0]);
}
