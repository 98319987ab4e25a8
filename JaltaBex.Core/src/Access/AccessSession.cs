/*
 * Holds the logged-in operator's identity and permission set and answers permission checks. A
 * shared Unrestricted instance stands for a session without limits and is recognised by reference,
 * not by its values. AccessDeniedException carries a default message for refused actions.
 */
namespace JaltaBex.Core.Access;

/// <summary>
/// Permissões do operador logado.
/// </summary>
public sealed class AccessSession
{
    private readonly HashSet<string> _permissions;

    public AccessSession(int userId, string name, string login, string roleName, bool isAdmin,
        IEnumerable<string> permissions, bool mustChangePassword = false)
    {
        UserId = userId;
        Name = name;
        Login = login;
        RoleName = roleName;
        IsAdmin = isAdmin;
        MustChangePassword = mustChangePassword;
        // Permission names match case-sensitively. Duplicates in the incoming sequence collapse
        // into one entry.
        _permissions = new HashSet<string>(permissions, StringComparer.Ordinal);
    }

    /// <summary>Sessão sem restrição: libera tudo.</summary>
    public static AccessSession Unrestricted { get; } = new(0, "", "", "", true, Array.Empty<string>());

    public int UserId { get; }
    public string Name { get; }
    public string Login { get; }
    public string RoleName { get; }
    public bool IsAdmin { get; }
    public bool MustChangePassword { get; }
    /// <summary>
    /// Only the static instance counts. A new session built with the same empty arguments is not
    /// unrestricted, although its IsAdmin flag still lets Can pass.
    /// </summary>
    public bool IsUnrestricted => ReferenceEquals(this, Unrestricted);

    /// <summary>
    /// IsAdmin short-circuits the lookup, so an admin passes every check even with an empty
    /// permission set.
    /// </summary>
    public bool Can(string permission) => IsAdmin || _permissions.Contains(permission);

    public IReadOnlyCollection<string> Permissions => _permissions;

    public override string ToString() => IsUnrestricted ? "" : Login;
}

/// <summary>Ação que o operador logado não pode fazer.</summary>
public sealed class AccessDeniedException : UnauthorizedAccessException
{
    public AccessDeniedException(string message = "Você não tem permissão para isso. Fale com o administrador.")
        : base(message)
    {
    }
}
