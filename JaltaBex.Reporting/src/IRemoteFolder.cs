using JaltaBex.Core.Entities;

namespace JaltaBex.Reporting;

/// <summary>
/// Destino de publicação agnóstico ao protocolo (pasta local, FTPS ou SFTP).
/// </summary>
public interface IRemoteFolder : IAsyncDisposable
{
    /// <summary>
    /// Implementations may be a local folder, FTPS or SFTP.
    /// </summary>
    Task ConnectAsync(CancellationToken ct);
    Task EnsureDirectoryAsync(string path, CancellationToken ct);
    Task UploadAsync(string localPath, string remotePath, CancellationToken ct);
    Task<IReadOnlyList<string>> ListDirectoriesAsync(string path, CancellationToken ct);
    Task DeleteDirectoryAsync(string path, CancellationToken ct);
    Task DeleteFileAsync(string path, CancellationToken ct);
}

/// <summary>Monta o IRemoteFolder apropriado conforme as configurações de publicação.</summary>
public interface IRemoteFolderFactory
{
    /// <summary>
    /// The password is passed separately from the publish settings.
    /// </summary>
    IRemoteFolder Create(ReportPublishSettings settings, string password);
}
