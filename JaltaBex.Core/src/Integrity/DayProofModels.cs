using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JaltaBex.Core.Integrity;

// Modelos da prova DIARIA. Cada minuto de uma praca num dia entra como (caminho, sha256,
// elo) curto na lista ordenada do dia. Os nomes JSON sao compactos e estaveis.
public sealed record DayProof(
    [property: JsonPropertyName("v" + "e" + "r" + "sao")] int Version,
    [property: JsonPropertyName("id")] string PublicId,
    [property: JsonPropertyName("e" + "misso" + "ra")] string InputName,
    [property: JsonPropertyName("d" + "ia")] string Day,
    [property: JsonPropertyName("e" + "n" + "trada")] int InputId,
    [property: JsonPropertyName("p" + "a" + "sta")] string Folder,
    [property: JsonPropertyName("e" + "lo" + "Anterior")] string PreviousChain,
    [property: JsonPropertyName("minutos")] IReadOnlyList<DayProofMinute> Minutes,
    [property: JsonPropertyName("outras" + "En" + "tr" + "a" + "das")] IReadOnlyList<DayProofInput> OtherInputs,
    [property: JsonPropertyName("v" + "i" + "deos")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<DayProofInput>?
        Videos = null);

// Resumo de uma entrada (ou de um video) do dia: quantidade de minutos e ultimo elo.
// Quando a lista de videos e nula, o campo e omitido na escrita.
public sealed record DayProofInput(
    [property: JsonPropertyName("e" + "n" + "trada")] int InputId,
    [property: JsonPropertyName("p" + "a" + "sta")] string Folder,
    [property: JsonPropertyName("minutos")] int Minutes,
    [property: JsonPropertyName("u" + "l" + "t" + "imo")] string LastChain);

// Ticks em string de proposito, para que o instante exato do minuto entre na serializacao.
public sealed record DayProofMinute(
    [property: JsonPropertyName("i")] string StartTicks,
    [property: JsonPropertyName("f")] string EndTicks,
    [property: JsonPropertyName("p")] string Path,
    [property: JsonPropertyName("h")] string Sha256,
    [property: JsonPropertyName("e")] string Chain);

// Prova por minuto: caminho do minuto, arquivo e arquivo da prova.
public sealed record ProofItemMinute(
    [property: JsonPropertyName("caminho")] string Path,
    [property: JsonPropertyName("arquivo")] string File,
    [property: JsonPropertyName("prova")] string ProofFile);
