using System.Security.Cryptography;
using System.Text.Json;

namespace JaltaBex.Data;

/// <summary>
/// Estado detectado para o arquivo sentinela.
/// </summary>
public enum AccessGuardReadStatus
{
    /// <summary>Arquivo não existe (fluxo normal de primeira execução).</summary>
    Missing,

    /// <summary>Arquivo lido com sucesso, integridade OK.</summary>
    Ok,

    /// <summary>
    /// Arquivo existe mas não pôde ser decodificado (corrupção, DPAPI repair,
    /// SID divergente, versão desconhecida). O chamador deve empurrar o
    /// drive para Read-Only.
    /// </summary>
    Unreadable,
}
