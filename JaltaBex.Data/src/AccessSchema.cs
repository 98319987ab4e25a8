/*
 * Immutable records for login and recovery outcomes, which carry an optional session, and for
 * administrative user and role rows.
 */
using System.Text.Json;
using JaltaBex.Core.Access;
using Microsoft.Data.Sqlite;

namespace JaltaBex.Data;

public sealed record LoginResult(AccessSession? Session, string? Error = null)
{
    /// <summary>
    /// Success depends only on Session being non-null; Error is not checked.
    /// </summary>
    public bool Ok => Session is not null;
}

public sealed record RecoveryResult(AccessSession? Session, string? NewRecoveryCode);

/// <summary>Linha de usuário para a listagem administrativa.</summary>
public sealed record UserRow(int Id, string Name, string Login, int RoleId, string RoleName,
    bool RoleIsAdmin, bool IsActive, bool MustChangePassword, DateTime? LastLoginUtc, DateTime? LockedUntilUtc)
{
    /// <summary>
    /// Converts the UTC value to local time before day-first formatting; a null value shows
    /// "nunca".
    /// </summary>
    public string LastLoginText => LastLoginUtc is { } d
        ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        : "nunca";
}

public sealed record RoleRow(int Id, string Name, bool IsBuiltIn, bool IsAdmin,
    IReadOnlyList<string> Permissions, int UserCount);
