using System.Text.Json;

using Microsoft.Data.Sqlite;

using JaltaBex.Core;

namespace JaltaBex.Data;

/// <summary>
/// Plano de reset: pastas a esvaziar, tamanho da base e raiz dos backups.
/// <c>Folders</c> com <c>Refused</c> preenchido não entram no total liberado.
/// </summary>
public record ResetPlan(IReadOnlyList<ResetFolder> Folders, long DatabaseBytes, string BackupRoot)
{
    // Total liberado pelo reset (pastas Refused nao contam).
    public long TotalBytes { get => DatabaseBytes + Folders.Where(f => f.Refused == null).Sum(f => f.Bytes); }
}

/// <summary>
/// Resultado do reset: pastas efetivamente esvaziadas, as puladas e as que falharam
/// na hora de apagar, mais o erro geral, se houver.
/// </summary>
public record ResetOutcome(IReadOnlyList<string> ClearedFolders, IReadOnlyList<string> SkippedFolders,
    IReadOnlyList<string> Failed, string? Error = null);
