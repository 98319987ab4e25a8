namespace JaltaBex.Core.Licensing;

/// <summary>
/// Um plano do catálogo publicado. As chaves do JSON são os nomes em camel case
/// ("id", "nome", "descricao", "entradas", "precoMensal"), lidas por <see cref="PlanCatalog.Parse"/>.
/// </summary>
/// <param name="Id">Código do plano, o que vai no pedido e na licença.</param>
/// <param name="Nome">Nome mostrado ao cliente.</param>
/// <param name="Descricao">Texto curto do que o plano inclui.</param>
/// <param name="Entradas">Quantas entradas gravam ao mesmo tempo (1 a 8).</param>
/// <param name="PrecoMensal">Preço de um mês, em reais, antes do desconto por prazo.</param>
public sealed record PlanInfo(string Id, string Nome, string Descricao, int Entradas, decimal PrecoMensal);
