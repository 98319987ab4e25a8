using System.Collections.Generic;

// Relatório de auditoria da cadeia/lacres online e offline,
// e da prova perpétua offline de vida das pastas.
namespace JaltaBex.App.Integrity;

/// <summary>
/// Immutable audit result; Notes defaults to null, so readers must handle its absence, unlike
/// Problems, which is required.
/// </summary>
public sealed record IntegrityReport(
    int Minutes,
    int Sealed,
    int Unsealed,
    int FilesChecked,
    int FilesExpired,
    int DaysAnchored,
    int DaysPending,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// Only Problems decide intactness; Notes never affect it.
    /// </summary>
    public bool IsIntact => Problems.Count == 0;

    // Quantidade de dias dentro do período verificado com lacre diário.
    public int DaysStamped { get; init; }
}
