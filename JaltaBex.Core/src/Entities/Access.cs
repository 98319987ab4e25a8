namespace JaltaBex.Core.Entities;

public class AccessEvent
{
    public long Id { get; set; }
    public AccessEventKind Kind { get; set; }
    public int? UserId { get; set; }
    public DateTime WhenUtc { get; set; } = DateTime.UtcNow;
    public string Login { get; set; } = "";
    public string Detail { get; set; } = "";
}

public class AccessSettings
{
    /// <summary>
    /// Settings are a single row; Id is always this constant.
    /// </summary>
    public const int SingletonId = 1;
    public const int DefaultAutoLockMinutes = 15;

    public int Id { get; set; } = SingletonId;

    // Off by default: first run stays open.
    public bool LoginEnabled { get; set; }

    // Quiet stretch with the app in use before it locks by itself. Zero = never.
    public int AutoLockMinutes { get; set; } = DefaultAutoLockMinutes;

    // The recovery code is shown once at activation. Only its hash and salt survive,
    // so a lost code means re-activating — there is no master key to escrow.
    public string RecoveryCodeHash { get; set; } = "";
    public string RecoveryCodeSalt { get; set; } = "";
    /// <summary>
    /// The iteration count is kept beside the hash so it can be raised later without invalidating
    /// codes already stored.
    /// </summary>
    public int RecoveryCodeIterations { get; set; }
}

public class AppUser
{
    public int Id { get; set; }

    // As the operator typed it, for display; the key lets "admin" match "Admin".
    public string Name { get; set; } = "";
    public string Login { get; set; } = "";
    /// <summary>
    /// Lookups and uniqueness go through LoginKey, never Login, so the two must be updated
    /// together.
    /// </summary>
    public string LoginKey { get; set; } = "";

    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    /// <summary>
    /// Iterations are kept per user, so older hashes still verify after the default count changes.
    /// </summary>
    public int PasswordIterations { get; set; }

    public int RoleId { get; set; }
    public AccessRole Role { get; set; } = null!;

    public bool IsActive { get; set; } = true;

    // Set when an operator resets their password: the next login is forced through
    // a change before anything else opens, and the flag clears the moment it is done.
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// FailedAttempts and LockedUntilUtc together hold the lockout state; a null LockedUntilUtc
    /// means not locked.
    /// </summary>
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    // The theme this operator chose; empty means they are still on the default.
    public string? Theme { get; set; }
}

public class AccessRole
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    // The built-in ones cannot be renamed or deleted, so someone who has locked the
    // administrator out always has a known way back in.
    public bool IsBuiltIn { get; set; }

    // A role that carries the whole app, whatever its permission flags say:
    // management, unlocking the desk — and every permission, today and tomorrow.
    public bool IsAdmin { get; set; }

    public List<AccessRolePermission> Permissions { get; set; } = [];
}

public class AccessRolePermission
{
    /// <summary>
    /// A role's permissions are rows of (RoleId, name); the same name twice adds nothing.
    /// </summary>
    public int RoleId { get; set; }

    // The name rather than the flag's number, so adding a permission never renumbers
    // the ones rows are already carrying.
    public string Permission { get; set; } = "";
}
