namespace JaltaBex.Data;

/// <summary>
/// Abstração de persistência do estado <c>AccessGuardData</c> (sentinela do
/// drive).
/// </summary>
public interface IAccessGuard
{
    /// <summary>
    /// Callers must treat Unreadable as a signal to set the drive Read-Only.
    /// </summary>
    AccessGuardRead Read();
    void Write(AccessGuardData data);
    void Delete();
}
