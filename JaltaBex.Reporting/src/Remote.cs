/*
 * Publishes files to a remote folder over FTP, FTPS or SFTP through IRemoteFolder, with the
 * factory choosing the SFTP implementation only for SFTP and FtpFolder for everything else.
 * FtpFolder must be opened with ConnectAsync before its other methods are used. Its operations
 * turn library, I/O and timeout failures into RemoteException with a Portuguese message built by
 * Explain. For FTPS, a certificate that fails system validation is accepted only when its SHA256
 * fingerprint equals the stored trusted one; otherwise connecting fails with RemoteTrustException
 * carrying that fingerprint.
 */
using System.Security.Cryptography;
using JaltaBex.Core.Entities;
using FluentFTP;
using FluentFTP.Exceptions;
using Renci.SshNet;

namespace JaltaBex.Reporting;

/// <summary>
/// Raised when an FTPS certificate is rejected; Fingerprint is the certificate's
/// RemotePath.Fingerprint value, or could be null-free only because ConnectAsync throws it only
/// when a fingerprint was recorded.
/// </summary>
public sealed class RemoteTrustException(string fingerprint, string reason) : Exception(reason)
{
    public string Fingerprint { get; } = fingerprint;

    public string Description { get; } = reason;
}

public sealed class RemoteException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class RemoteFolderFactory : IRemoteFolderFactory
{
    /// <summary>
    /// Any protocol other than Sftp, Ftps included, goes to FtpFolder, which switches on TLS
    /// itself.
    /// </summary>
    public IRemoteFolder Create(ReportPublishSettings settings, string? password) => settings.Protocol == RemoteProtocol.Sftp
        ? new SftpFolder(settings, password)
        : new FtpFolder(settings, password);
}

public static class RemotePath
{
    /// <summary>
    /// Backslashes become slashes, edge slashes are trimmed and empty parts dropped, e.g.
    /// ("\\site\\", "", "reports/") gives "/site/reports"; no parts gives "/".
    /// </summary>
    public static string Combine(params string[] parts) => "/" + string.Join("/", parts.Select(p => p.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0));

    /// <summary>
    /// SHA-256 gives 32 bytes, whose Base64 is 44 characters ending in one '=', so the text after
    /// the prefix is 43 characters.
    /// </summary>
    public static string Fingerprint(byte[] data) => "SHA256:" + Convert.ToBase64String(SHA256.HashData(data)).TrimEnd('=');
}

internal sealed class FtpFolder(ReportPublishSettings s, string? password) : IRemoteFolder, IAsyncDisposable
{
    /// <summary>
    /// A missing username falls back to "anonymous" and a missing password to an empty string.
    /// </summary>
    private readonly AsyncFtpClient _client = new(s.Host, s.Username ?? "anonymous", password ?? "", s.Port);
    /// <summary>
    /// Set only by the certificate handler during Connect; a non-null value tells ConnectAsync the
    /// failure was a certificate rejection.
    /// </summary>
    private string? _rejectedFingerprint;
    private string? _rejectedReason;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Timeouts are in milliseconds: 15 s to connect, 30 s per read.
        _client.Config.ConnectTimeout = 15000;
        _client.Config.ReadTimeout = 30000;
        // FTP ativo: o servidor conecta de volta em uma porta local. O passivo (PASV) na Hostinger libera só o
        // range de 65536-65573, que não basta para várias conexões de dados simultâneas (listagem da pasta
        // raíz, a salvaguarda da pasta do projeto e o upload) e fica instável entre provedores. O ativo não
        // sofre com portas de firewall do lado do servidor.
        _client.Config.DataConnectionType = FtpDataConnectionType.AutoActive;

        if (s.Protocol == RemoteProtocol.Ftps)
        {
            _client.Config.EncryptionMode = FtpEncryptionMode.Explicit; // TLS na porta de controle
            // Leaves acceptance to the handler below instead of taking any certificate.
            _client.Config.ValidateAnyCertificate = false;
            _client.ValidateCertificate += (_, e) =>
            {
                var fingerprint = e.Certificate is null ? null : RemotePath.Fingerprint(e.Certificate.GetRawCertData());
                // Accepted when the chain has no policy errors, or when the fingerprint matches
                // TrustedFingerprint; a missing certificate never matches.
                e.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None || (fingerprint is not null && fingerprint == s.TrustedFingerprint);
                if (!e.Accept)
                {
                    _rejectedFingerprint = fingerprint;
                    _rejectedReason = e.Certificate is { } cert
                        ? $"O certificado do servidor FTPS não é reconhecido pelo Windows ({e.PolicyErrors}). Emitido para: {cert.Subject}."
                        : "O servidor FTPS não apresentou certificado válido.";
                }
            };
        }

        try
        {
            await _client.Connect(ct);
        }
        catch (Exception ex) when (_rejectedFingerprint is not null && ex is not OperationCanceledException)
        {
            throw new RemoteTrustException(_rejectedFingerprint, _rejectedReason!);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new RemoteException(Explain(ex), ex);
        }
    }

    /// <summary>
    /// The true argument also creates missing parent folders.
    /// </summary>
    public Task EnsureDirectoryAsync(string path, CancellationToken ct) => Run(() => _client.CreateDirectory(path, true, ct));

    public Task UploadAsync(string localPath, string remotePath, CancellationToken ct) => Run(async () =>
    {
        // A Failed status is returned, not thrown, so it is turned into a RemoteException here;
        // existing files are overwritten and no verification is done.
        var status = await _client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, createRemoteDir: true, verifyOptions: FtpVerify.None, token: ct);
        if (status == FtpStatus.Failed) throw new RemoteException($"O servidor recusou o arquivo {Path.GetFileName(localPath)}.");
    });

    public Task<IReadOnlyList<string>> ListDirectoriesAsync(string path, CancellationToken ct) => Run(async () =>
        (IReadOnlyList<string>)(await _client.GetListing(path, ct)).Where(i => i.Type == FtpObjectType.Directory).Select(i => i.Name).ToList());

    public Task DeleteDirectoryAsync(string path, CancellationToken ct) => Run(() => _client.DeleteDirectory(path, ct));

    public Task DeleteFileAsync(string path, CancellationToken ct) => Run(() => _client.DeleteFile(path, ct));

    /// <summary>
    /// Only FtpException, IOException and TimeoutException are translated; cancellation and a
    /// RemoteException raised inside the action pass through as they are.
    /// </summary>
    private static async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) when (ex is FtpException or IOException or TimeoutException) { throw new RemoteException(Explain(ex), ex); }
    }

    private static async Task<T> Run<T>(Func<Task<T>> action)
    {
        try { return await action(); }
        catch (Exception ex) when (ex is FtpException or IOException or TimeoutException) { throw new RemoteException(Explain(ex), ex); }
    }

    internal static string Explain(Exception ex)
    {
        // An FTP reply code on the exception or its inner exception wins over the type checks;
        // unknown codes fall back to the raw message.
        if ((ex as FtpCommandException ?? ex.InnerException as FtpCommandException) is { CompletionCode: { } code })
            return code switch { "530" => "Usuário ou senha incorretos (530).", "550" => "O servidor recusou a pasta ou o arquivo (550): confira a pasta e as permissões do usuário.", "534" or "533" => "O servidor não aceita FTPS (TLS). Escolha FTP ou SFTP.", _ => ex.Message };
        return ex switch
        {
            FtpAuthenticationException => "Usuário ou senha incorretos.",
            TimeoutException => "O servidor não respondeu a tempo.",
            System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound } => "Servidor não encontrado (DNS). Confira o endereço.",
            System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } => "O servidor recusou a conexão nessa porta.",
            _ when ex.InnerException is System.Net.Sockets.SocketException inner => "Falha de rede: " + inner.Message,
            _ => ex.Message,
        };
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect errors are ignored so Dispose still runs, and no disconnect is sent when
        // never connected.
        try { if (_client.IsConnected) await _client.Disconnect(); } catch (Exception) { }
        _client.Dispose();
    }
}
