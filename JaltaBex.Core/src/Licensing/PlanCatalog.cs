using System.Text.Json;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// A tabela de preços do auditor. O preço mora em duas camadas: no plano
/// (quanto custa um mês) e no prazo (desconto por escalão de meses).
/// </summary>
public sealed record PlanCatalog(
    int Versao,
    string Moeda,
    PlanMonths Meses,
    IReadOnlyList<PlanDiscount> Descontos,
    IReadOnlyList<PlanInfo> Planos)
{
    /// <summary>
    /// Camel case lets JSON keys like "precoMensal" bind to the Portuguese record members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static PlanCatalog Parse(string json)
    {
        var catalogo = JsonSerializer.Deserialize<PlanCatalog>(json, Json)
            ?? throw new JsonException("Planos vazios.");
        // The file is rejected unless there is at least one plan, a month range, and every plan
        // has 1 to 8 entries and a positive monthly price.
        if (catalogo.Planos is not { Count: > 0 } || catalogo.Meses is null
            || !catalogo.Planos.All(p => p.Entradas is >= 1 and <= 8 && p.PrecoMensal > 0))
        {
            throw new JsonException("Arquivo de planos inválido.");
        }

        // A missing discount list becomes empty, so DiscountFor never sees null.
        return catalogo with
        {
            Descontos = catalogo.Descontos ?? Array.Empty<PlanDiscount>(),
        };
    }

    /// <summary>Do mínimo ao máximo de meses, passo a passo.</summary>
    public IReadOnlyList<int> AllowedMonths
    {
        get
        {
            var meses = new List<int>();
            // With a step of zero or less the list comes out empty. Example: min 3, step 3, max 12
            // gives 3, 6, 9, 12. A max that is not on the step is left out.
            for (var mes = Meses.Minimo; mes <= Meses.Maximo && Meses.Multiplo > 0; mes += Meses.Multiplo)
            {
                meses.Add(mes);
            }

            return meses;
        }
    }

    /// <summary>O desconto do escalão mais alto atingido (não cumula).</summary>
    public decimal DiscountFor(int months) => Descontos
        .Where(d => months >= d.APartirDeMeses)
        .Select(d => d.Percentual)
        .DefaultIfEmpty(0)
        .Max();

    public decimal Price(PlanInfo plan, int months)
    {
        // Example: 100.00 a month for 12 months at a 10% tier gives 1200 * 0.90 = 1080.00.
        // Rounding happens only once, after the discount.
        var bruto = plan.PrecoMensal * months;
        var comDesconto = bruto * (1 - DiscountFor(months) / 100m);
        return decimal.Round(comDesconto, 2, MidpointRounding.AwayFromZero);
    }
}

public sealed record PlanMonths(int Minimo, int Multiplo, int Maximo);

public sealed record PlanDiscount(int APartirDeMeses, decimal Percentual);
