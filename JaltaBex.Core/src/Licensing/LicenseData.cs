using System.Text.Json.Serialization;

namespace JaltaBex.Core.Licensing;

/// <summary>
/// O conteúdo assinado de um arquivo de licença (<c>licenca.lic</c>), como <see cref="LicenseFile.Open"/> o devolve.
/// </summary>
/// <param name="LicencaId">Número da licença no servidor.</param>
/// <param name="Maquina">Código do computador (<see cref="MachineIdentity.Code"/>) para o qual foi emitida.</param>
/// <param name="Empresa">Razão social do cliente.</param>
/// <param name="Cnpj">CNPJ do cliente, só dígitos.</param>
/// <param name="Email">E-mail do cliente.</param>
/// <param name="Plano">Código do plano (<see cref="PlanInfo.Id"/>).</param>
/// <param name="PlanoNome">Nome do plano mostrado na tela.</param>
/// <param name="MaxEntradas">Quantas entradas gravam ao mesmo tempo.</param>
/// <param name="Inicio">Primeiro dia de validade.</param>
/// <param name="Validade">Último dia de validade.</param>
/// <param name="IsTrial">Avaliação gratuita (15 dias), e não licença comprada.</param>
public sealed record LicenseData(
    [property: JsonPropertyName("licenca")] string LicencaId,
    [property: JsonPropertyName("maquina")] string Maquina,
    [property: JsonPropertyName("empresa")] string Empresa,
    [property: JsonPropertyName("cnpj")] string Cnpj,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("plano")] string Plano,
    [property: JsonPropertyName("planoNome")] string PlanoNome,
    [property: JsonPropertyName("entradas")] int MaxEntradas,
    [property: JsonPropertyName("inicio")] DateOnly Inicio,
    [property: JsonPropertyName("validade")] DateOnly Validade,
    [property: JsonPropertyName("avaliacao")] bool IsTrial = false);
