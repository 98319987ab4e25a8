using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JaltaBex.Api;

/// <summary>
/// Mantém a API de integração no ar conforme a configuração: liga, desliga e troca de porta ou
/// de certificado quando a configuração é gravada. O certificado é o da TI (um .pfx escolhido
/// nas Configurações) ou o do próprio programa, criado na primeira vez e guardado.
/// </summary>
public sealed class IntegrationHost : BackgroundService
{
    /// <summary>Arquivo do certificado do próprio programa, na pasta de dados.</summary>
    public static string OwnCertificatePath => Path.Combine(DataPaths.AppDataFolder, "api-certificado.pfx");

    private readonly ApiDependencies _deps;
    private readonly ILogger<IntegrationHost> _logger;
    /// <summary>Capacidade 1: uma rajada de gravações da configuração vira uma releitura só.</summary>
    private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(capacity: 1) { FullMode = BoundedChannelFullMode.DropWrite });
    private IntegrationApiServer? _server;
    private X509Certificate2? _certificate;

    public IntegrationHost(ApiDependencies deps, ILogger<IntegrationHost> log)
    {
        _deps = deps;
        _logger = log;
    }

    /// <summary>A API está no ar.</summary>
    public bool IsRunning => _server is not null;

    /// <summary>A porta em que a API escuta (a configurada, enquanto não está no ar).</summary>
    public int Port { get; private set; }

    /// <summary>Por que a API não subiu; nulo quando está no ar ou desligada.</summary>
    public string? Error { get; private set; }

    /// <summary>O certificado em uso é o da TI, não o do programa.</summary>
    public bool UsesCustomCertificate { get; private set; }

    /// <summary>SHA-256 do certificado em uso (AB:CD:…), para conferir no outro computador.</summary>
    public string TrustFingerprint { get; private set; } = "";

    /// <summary>Os endereços deste computador na rede local, para montar a URL no outro sistema.</summary>
    public IReadOnlyList<IPAddress> Addresses { get; private set; } = [];

    /// <summary>Estado mudou (no ar, fora do ar, porta, certificado, erro).</summary>
    public event EventHandler? Changed;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        EventHandler onSettings = (_, _) => _signal.Writer.TryWrite(true);
        _deps.Integration.SettingsChanged += onSettings;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await ApplyAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { _logger.LogError(ex, "API de integração: falha ao aplicar a configuração"); }

                await _signal.Reader.ReadAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            _deps.Integration.SettingsChanged -= onSettings;
            await StopServerAsync();
            SetChanged();
        }
    }

    /// <summary>Lê a configuração e deixa a API como ela pede (parando a que estava no ar).</summary>
    private async Task ApplyAsync(CancellationToken ct)
    {
        var s = await _deps.Integration.GetSettingsAsync(ct);
        await StopServerAsync();
        Port = s.Port;
        Error = null;

        if (!s.ApiEnabled)
        {
            SetChanged();
            return;
        }

        try
        {
            var custom = s.CustomCertificatePath.Length > 0;
            _certificate = custom ? LoadCustomCertificate(s) : LoadOwnCertificate();
            UsesCustomCertificate = custom;
            TrustFingerprint = Fingerprint(_certificate);

            var certificate = _certificate;
            _server = await IntegrationApiServer.StartAsync(_deps, s.Port, () => certificate, ct);
            Port = _server.Port;
            Addresses = ReadAddresses();
            _logger.LogInformation("API de integração no ar na porta {Port}", Port);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException
                                      or SocketException or InvalidOperationException)
        {
            _server = null;
            Error = $"A API não subiu na porta {s.Port}: {ex.Message}";
            _logger.LogWarning(ex, "API de integração: não subiu na porta {Port}", s.Port);
        }

        SetChanged();
    }

    /// <summary>Grava o certificado em uso (só a parte pública, .cer) para instalar no outro computador.</summary>
    public void ExportTrustCertificate(string path)
    {
        var certificate = _certificate ?? LoadOwnCertificate();
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));
    }

    /// <summary>O .pfx da TI, com a senha guardada pelo <see cref="SecretProtector"/>.</summary>
    private static X509Certificate2 LoadCustomCertificate(IntegrationSettings s)
    {
        var password = SecretProtector.Unprotect(s.ProtectedCertificatePassword);
        return X509CertificateLoader.LoadPkcs12FromFile(s.CustomCertificatePath, password);
    }

    /// <summary>O certificado do programa: lido do arquivo ou, na primeira vez, criado e guardado.</summary>
    private static X509Certificate2 LoadOwnCertificate()
    {
        var path = OwnCertificatePath;
        if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, null);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pfx = CreateOwnCertificate();
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    /// <summary>Autoassinado, para o nome deste computador e para o próprio computador, válido por 10 anos.</summary>
    private static byte[] CreateOwnCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Auditor de Mídia ({LocalNetwork.HostName})", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(LocalNetwork.HostName);
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));

        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        return certificate.Export(X509ContentType.Pfx);
    }

    private static string Fingerprint(X509Certificate2 certificate) =>
        BitConverter.ToString(certificate.GetCertHash(HashAlgorithmName.SHA256)).Replace('-', ':');

    /// <summary>Endereços das placas de rede ligadas que contam como rede local, IPv4 primeiro.</summary>
    private static IReadOnlyList<IPAddress> ReadAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .Where(a => !IPAddress.IsLoopback(a) && LocalNetwork.IsLocal(a))
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    private async Task StopServerAsync()
    {
        var server = _server;
        _server = null;
        Addresses = [];
        if (server is not null) await server.DisposeAsync();
    }

    private void SetChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
