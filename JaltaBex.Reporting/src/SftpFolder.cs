/*
 * Wraps a synchronous SSH.NET SFTP client as an asynchronous remote folder: ConnectAsync must run
 * first, and every later operation runs the blocking client call on the thread pool. During
 * connect, a host-key handler compares the server's fingerprint with the stored trusted one and
 * records any rejected fingerprint, which then turns the failed connection into a trust error
 * carrying that fingerprint. I/O and SSH failures from all operations are rewrapped as
 * RemoteException with a user-facing message from Explain. Disposal disconnects quietly and
 * releases the client.
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace JaltaBex.Reporting;

/// <summary>Pasta remota via SFTP (SSH), com verificação da chave do servidor.</summary>
internal sealed class SftpFolder : IRemoteFolder, IAsyncDisposable
{
    private readonly Core.Entities.ReportPublishSettings _settings;
    private readonly Renci.SshNet.SftpClient _client;
    /// <summary>
    /// Set only by the host-key handler when a key is rejected; the catch filter in ConnectAsync
    /// reads it to tell a trust failure from other connection errors.
    /// </summary>
    private string? _unknownFingerprint;

    public SftpFolder(Core.Entities.ReportPublishSettings s, string? password)
    {
        _settings = s;
        // A missing username or password is passed as an empty string.
        _client = new Renci.SshNet.SftpClient(s.Host, s.Port, s.Username ?? "", password ?? "");
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);

        // Servidor desconhecido OU chave trocada → não confia à toa (evita ataque
        // man-in-the-middle: alguém se passando pelo servidor para roubar a senha
        // ou interceptar os dados de comprovação).
        _client.HostKeyReceived += (_, e) =>
        {
            var fp = RemotePath.Fingerprint(e.HostKey);
            // Trust requires exact string equality with the stored fingerprint, so a first
            // connection or a changed key is rejected.
            e.CanTrust = fp == _settings.TrustedFingerprint;
            if (!e.CanTrust) _unknownFingerprint = fp;
        };

        try
        {
            await _client.ConnectAsync(ct);
        }
        catch (SshConnectionException) when (_unknownFingerprint is not null)
        {
            throw new RemoteTrustException(
                _unknownFingerprint,
                _settings.TrustedFingerprint is null
                    ? "Primeira conexão com este servidor SFTP: confirme que a chave é a dele."
                    : "ATENÇÃO: a chave do servidor SFTP mudou desde a última conexão. Só confie se o provedor confirmar a troca.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it reaches the caller unwrapped.
            throw new RemoteException(Explain(ex), ex);
        }
    }

    public Task EnsureDirectoryAsync(string path, CancellationToken ct) =>
        Run(() =>
        {
            // Builds each prefix from the root: "a/b" creates "/a" then "/a/b" if missing; an
            // empty path does nothing.
            var acc = "";
            foreach (var p in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                acc += "/" + p;
                if (!_client.Exists(acc)) _client.CreateDirectory(acc);
            }
        }, ct);

    public Task UploadAsync(string localPath, string remotePath, CancellationToken ct) =>
        Run(() =>
        {
            using var f = File.OpenRead(localPath);
            // An existing remote file with the same name is overwritten.
            _client.UploadFile(f, remotePath, canOverride: true);
        }, ct);

    public Task<IReadOnlyList<string>> ListDirectoriesAsync(string path, CancellationToken ct) =>
        RunResult(() => (IReadOnlyList<string>)_client.ListDirectory(path)
            .Where(f => f.IsDirectory && f.Name is not ("." or ".."))
            .Select(f => f.Name)
            .ToList(), ct);

    public Task DeleteDirectoryAsync(string path, CancellationToken ct) =>
        Run(() => DeleteRecursive(path), ct);

    public Task DeleteFileAsync(string path, CancellationToken ct) =>
        Run(() => _client.DeleteFile(path), ct);

    private void DeleteRecursive(string path)
    {
        foreach (var f in _client.ListDirectory(path)
                                 .Where(f => f.Name is not ("." or "..")))
        {
            // Depth-first: contents are removed before their directory, so the directory is empty
            // when it is deleted.
            if (f.IsDirectory) DeleteRecursive(f.FullName);
            else _client.DeleteFile(f.FullName);
        }
        _client.DeleteDirectory(path);
    }

    /// <summary>
    /// Returns a dummy value so one helper handles both kinds of operation.
    /// </summary>
    private static Task Run(Action action, CancellationToken ct) =>
        RunResult(() => { action(); return true; }, ct);

    private static async Task<T> RunResult<T>(Func<T> action, CancellationToken ct)
    {
        try
        {
            // The token only stops work that has not yet started; a running client call completes.
            return await Task.Run(action, ct);
        }
        catch (Exception ex) when (ex is SshException or IOException or TimeoutException)
        {
            throw new RemoteException(Explain(ex), ex);
        }
    }

    /// <summary>
    /// Linguagem do usuário: diz o que houve e o que fazer. Mensagens do SFTP/SSH
    /// às vezes truncam, escondendo o motivo; aqui o sintoma vira uma orientação.
    /// </summary>
    internal static string Explain(Exception ex) => ex switch
    {
        Renci.SshNet.Common.SshAuthenticationException =>
            "Usuário ou senha incorretos.",
        Renci.SshNet.Common.SftpPermissionDeniedException =>
            "Sem permissão na pasta do servidor: confira a pasta e as permissões do usuário.",
        Renci.SshNet.Common.SftpPathNotFoundException =>
            "Pasta não encontrada no servidor.",
        Renci.SshNet.Common.SshOperationTimeoutException or TimeoutException =>
            "O servidor não respondeu a tempo.",
        System.Net.Sockets.SocketException { SocketErrorCode: var c } =>
            c switch
            {
                System.Net.Sockets.SocketError.HostNotFound =>
                    "Servidor não encontrado (DNS). Confira o endereço.",
                System.Net.Sockets.SocketError.ConnectionRefused =>
                    "O servidor recusou a conexão nessa porta.",
                _ => ex.Message
            },
        _ => ex.Message
    };

    public ValueTask DisposeAsync()
    {
        try
        {
            // Disconnect is attempted only on a live connection, and its errors are swallowed so
            // disposal always reaches Dispose.
            if (_client.IsConnected) _client.Disconnect();
        }
        catch (Exception)
        {
            // fechar aqui nunca pode derrubar quem chamou
        }
        _client.Dispose();

        return ValueTask.CompletedTask;
    }
}
