namespace JaltaBex.Core.Entities;

/// <summary>
/// A key for the integration API. Only the SHA-256 of the secret is kept; the secret itself is
/// shown once, when the key is created.
/// </summary>
public class ApiKey
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// Hex SHA-256 of the secret; keys are looked up by it.
    /// </summary>
    public string Hash { get; set; } = "";

    // The first characters of the secret, so the operator can tell keys apart.
    public string Prefix { get; set; } = "";

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsedUtc { get; set; }

    /// <summary>
    /// Revoked keys stay listed; a null RevokedUtc means the key still works.
    /// </summary>
    public DateTime? RevokedUtc { get; set; }

    public bool IsActive => RevokedUtc is null;
}
