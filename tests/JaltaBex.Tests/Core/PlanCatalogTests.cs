/*
 * Checks PlanCatalog.Parse on a JSON catalogue with Portuguese keys. It covers the allowed month
 * counts, discount tiers and price rounding, and that broken files throw JsonException with one
 * message.
 */
using System.Text.Json;
using JaltaBex.Core.Licensing;
using Xunit;

namespace JaltaBex.Tests.Core;

public class PlanCatalogTests
{
    const string Json = """
        {"versao":1,"moeda":"BRL","meses":{"minimo":3,"multiplo":3,"maximo":13},
         "descontos":[{"aPartirDeMeses":6,"percentual":5},{"aPartirDeMeses":12,"percentual":15}],
         "planos":[{"id":"p1","nome":"Uma entrada","descricao":"","entradas":1,"precoMensal":99.99}]}
        """;

    [Fact]
    public void Months_follow_the_step_and_discount_is_the_highest_tier_reached()
    {
        var c = PlanCatalog.Parse(Json);
        // From a minimum of 3 in steps of 3, up to 12, because 15 would exceed the maximum of 13.
        Assert.Equal(new[] { 3, 6, 9, 12 }, c.AllowedMonths);
        // 3 months is below the first tier, so it gets 0. 12 months reaches both tiers and takes
        // the higher one, 15.
        Assert.Equal(0, c.DiscountFor(3));
        Assert.Equal(15, c.DiscountFor(12));
        // 99,99 × 12 = 1199,88, menos 15% = 1019,898 → 1019,90.
        Assert.Equal(1019.90m, c.Price(c.Planos[0], 12));
    }

    [Fact]
    public void Missing_discounts_become_none() =>
        Assert.Empty(PlanCatalog.Parse(Json.Replace("\"descontos\"", "\"outros\"")).Descontos);

    [Theory]
    [InlineData("\"entradas\":1", "\"entradas\":9")]
    [InlineData("99.99", "0")]
    [InlineData("\"meses\"", "\"m\"")]
    public void Invalid_plan_file_is_refused(string from, string to) =>
        Assert.Equal("Arquivo de planos inválido.", Assert.Throws<JsonException>(() => PlanCatalog.Parse(Json.Replace(from, to))).Message);
}
