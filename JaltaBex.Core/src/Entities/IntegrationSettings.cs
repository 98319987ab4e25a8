namespace JaltaBex.Core.Entities;

/// <summary>
/// Integration settings: the local HTTPS API and the import folder. A single row, Id 1.
/// </summary>
public class IntegrationSettings
{
    public int Id { get; set; } = 1;

    public bool ApiEnabled { get; set; }
    public int Port { get; set; } = 8443;

    // Empty means the program's own certificate.
    public string CustomCertificatePath { get; set; } = "";

    /// <summary>
    /// The .pfx password, protected by SecretProtector; never plain text.
    /// </summary>
    public string? ProtectedCertificatePassword { get; set; }

    public bool FolderEnabled { get; set; }

    // Empty means the default folder beside the exports.
    public string ImportFolder { get; set; } = "";
}
