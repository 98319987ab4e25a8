namespace JaltaBex.Core.Entities;

/// <summary>Publicação dos relatórios num servidor FTP/FTPS/SFTP (linha única, Id 1) e o envio automático.</summary>
public class ReportPublishSettings
{
    public static readonly TimeOnly DefaultAutoTime = new(6, 0);

    public int Id { get; set; } = 1;
    public bool Enabled { get; set; }
    public RemoteProtocol Protocol { get; set; } = RemoteProtocol.Ftp;
    public string Host { get; set; } = "";
    public int Port { get; set; } = DefaultPort(RemoteProtocol.Ftp);
    public string? Username { get; set; }

    /// <summary>Senha protegida (SecretProtector), nunca em texto puro.</summary>
    public string? ProtectedPassword { get; set; }

    public string RemoteFolder { get; set; } = "/";

    /// <summary>Endereço web onde a pasta remota é vista (para o link do relatório).</summary>
    public string? WebBaseUrl { get; set; }

    /// <summary>Dias que os relatórios ficam no servidor.</summary>
    public int RetentionDays { get; set; } = 90;

    /// <summary>Impressão digital do servidor aceita pelo usuário (TOFU).</summary>
    public string? TrustedFingerprint { get; set; }

    public DateTime? LastPublishUtc { get; set; }
    public string? LastPublishUrl { get; set; }

    // Envio automático diário (hora local).
    public bool AutoEnabled { get; set; }
    public TimeOnly AutoTime { get; set; } = DefaultAutoTime;
    public DateTime? AutoLastCycleEndLocal { get; set; }
    public string? AutoLastError { get; set; }

    public static int DefaultPort(RemoteProtocol protocol) => protocol == RemoteProtocol.Sftp ? 22 : 21;
}
