using System.IO.Compression;
using System.Text.Json;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace JaltaBex.Data;

/// <summary>
/// Uma pasta candidata ao reset do programa. <paramref name="Refused"/> preenchido
/// explica porque ela NAO pode ser apagada; nulo significa "selecionavel".
/// </summary>
public record ResetFolder(string Label, string Path, int Files, long Bytes, string? Refused);
