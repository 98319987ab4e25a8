/*
 * View model for the integration settings screen. LoadAsync copies the stored IntegrationSettings
 * into editable properties, edits mark the form dirty, and SaveAsync validates and persists them
 * before offering to open the firewall. The status panel (addresses, warnings, keys, logs) is
 * rebuilt by RefreshStateAsync from the host, firewall, license and folder services and the last
 * saved snapshot, not from unsaved edits. Changed events from three services queue that refresh on
 * the UI dispatcher, so the panel also follows changes made elsewhere.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using JaltaBex.App.Access;
using JaltaBex.App.Integration;
using JaltaBex.App.Licensing;
using JaltaBex.Api;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JaltaBex.App.ViewModels;

/// <summary>Configuração da integração: API HTTPS para outros sistemas e pasta de importação
/// automática.</summary>
public partial class IntegrationViewModel : ObservableObject
{
    private readonly IntegrationService _integration;
    private readonly IntegrationHost _host;
    private readonly ImportFolderService _folder;
    private readonly LicenseService _license;
    private readonly SettingsService _settings;
    /// <summary>
    /// Last persisted settings. Status text, firewall checks and the folder problem read this
    /// snapshot, and SaveAsync compares the certificate path with it. It is empty until LoadAsync
    /// runs.
    /// </summary>
    private IntegrationSettings _saved = new();
    /// <summary>
    /// Set while LoadAsync copies the saved values into the properties, so their change hooks do
    /// not mark the form dirty.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private bool _apiEnabled;
    /// <summary>
    /// Placeholder until LoadAsync replaces it with the stored port. It is kept as text so invalid
    /// input can reach the check in SaveAsync.
    /// </summary>
    [ObservableProperty] private string _port = 8443.ToString();
    [ObservableProperty] private string _apiStatus = "";
    /// <summary>"ok", "error" ou "idle" — cor do estado do serviço.</summary>
    [ObservableProperty] private string _apiStatusKind = "idle";
    [ObservableProperty] private string _fingerprint = "";
    [ObservableProperty] private string? _firewallWarning;
    [ObservableProperty] private bool _canFixFirewall;
    [ObservableProperty] private string? _networkWarning;
    [ObservableProperty] private string? _licenseWarning;
    public ObservableCollection<string> Addresses { get; } = new();
    [ObservableProperty] private bool _hasAddresses;

    [ObservableProperty]
    private string _customCertificatePath = "";
    [ObservableProperty] private string _newKeyName = "";
    /// <summary>
    /// Plain secret of the key just created. It stays here until HideNewKey clears it, and
    /// CopyNewKey does nothing while it is null.
    /// </summary>
    [ObservableProperty] private string? _newKeySecret;
    public ObservableCollection<ApiKeyRow> Keys { get; } = new();

    /// <summary>Senha do pfx; vazia = manter a já salva, caso o certificado não tenha mudado.</summary>
    public string CertificatePassword { get; set; } = "";

    [ObservableProperty] private string _importFolder = "";
    [ObservableProperty] private bool _folderEnabled;
    [ObservableProperty] private string _resolvedFolder = "";
    [ObservableProperty] private string? _folderProblem;
    public ObservableCollection<IntegrationLogRow> Imports { get; } = new();
    public ObservableCollection<IntegrationLogRow> Calls { get; } = new();

    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _message;

    public IntegrationViewModel(IntegrationService integration,
        IntegrationHost host, ImportFolderService folder, LicenseService license, SettingsService settings)
    {
        _integration = integration;
        _host = host;
        _folder = folder;
        _license = license;
        _settings = settings;
        // Each handler queues a full RefreshStateAsync on the dispatcher, because the refresh
        // clears and refills collections bound to the view.
        _host.Changed += (_, _) => OnUi(RefreshStateAsync);
        _folder.Changed += (_, _) => OnUi(RefreshStateAsync);
        _integration.Changed += (_, _) => OnUi(RefreshStateAsync);
    }

    /// <summary>
    /// If Application.Current is null the refresh is skipped. The task returned by the refresh is
    /// not awaited.
    /// </summary>
    private void OnUi(Func<Task> refresh) =>
        Application.Current?.Dispatcher.BeginInvoke(refresh);

    partial void OnApiEnabledChanged(bool value) => Touch();
    partial void OnPortChanged(string value) => Touch();
    partial void OnCustomCertificatePathChanged(string value) => Touch();
    partial void OnFolderEnabledChanged(bool value) => Touch();

    partial void OnImportFolderChanged(string value)
    {
        Touch();
        // Recomputes the displayed path on every edit, fire-and-forget, so the resolved folder
        // follows typing before any save.
        _ = UpdateResolvedFolderAsync();
    }

    private void Touch()
    {
        // Skipping here during load keeps IsDirty false and leaves any current Message in place.
        if (_loading) return;
        IsDirty = true;
        Message = null;
    }

    public async Task LoadAsync()
    {
        // Setting ImportFolder below still runs its change hook, which starts one folder
        // resolution. The awaited call after _loading is cleared resolves it again.
        _loading = true;
        _saved = await _integration.GetSettingsAsync();
        ApiEnabled = _saved.ApiEnabled;
        Port = _saved.Port.ToString();
        CustomCertificatePath = _saved.CustomCertificatePath;
        FolderEnabled = _saved.FolderEnabled;
        ImportFolder = _saved.ImportFolder;
        IsDirty = false;
        Error = null;
        _loading = false;
        await UpdateResolvedFolderAsync();
        await RefreshStateAsync();
    }

    private async Task UpdateResolvedFolderAsync()
    {
        // Only ImportFolder is filled in, so the path is resolved from the typed value together
        // with the general settings, not from the saved integration settings.
        var probe = new IntegrationSettings { ImportFolder = ImportFolder };
        var settings = await _settings.GetAsync();
        ResolvedFolder = ImportFolderService.ResolveFolder(probe, settings);
    }

    private async Task RefreshStateAsync()
    {
        var licensed = _license.Status.IsLicensed;
        LicenseWarning = licensed ? null
            : "A integração faz parte da licença: sem licença, a API responde \"licença necessária\" e a pasta não importa.";

        Fingerprint = _host.TrustFingerprint;
        Addresses.Clear();
        // Addresses are listed only while the host is running; otherwise the list stays empty.
        HasAddresses = _host.IsRunning;
        if (_host.IsRunning)
        {
            // Nome na rede do escritório primeiro: sobrevive ao IP do computador mudar.
            Addresses.Add($"https://{LocalNetwork.HostName}:{_host.Port}/api/v1");
            foreach (var address in _host.Addresses)
                Addresses.Add(address.AddressFamily == AddressFamily.InterNetworkV6
                    ? $"https://[{address}]:{_host.Port}/api/v1"
                    : $"https://{address}:{_host.Port}/api/v1");
            ApiStatus = $"No ar na porta {_host.Port}" + (_host.UsesCustomCertificate ? " (certificado da TI)" : "");
            ApiStatusKind = "ok";
        }
        else
        {
            // A host error takes precedence. Without one, the text depends on the saved setting:
            // enabled but not running reads "Ligando…".
            ApiStatus = _host.Error ?? (_saved.ApiEnabled ? "Ligando…" : "Desligada");
            ApiStatusKind = _host.Error == null ? "idle" : "error";
        }

        if (_saved.ApiEnabled)
        {
            // The check uses the saved port, not the one being edited. The warning and the fix
            // button appear only when the check reports false.
            var allowed = await WindowsFirewall.RuleExistsAsync(_saved.Port);
            FirewallWarning = allowed == false
                ? $"O firewall do Windows ainda não libera a porta {_saved.Port}: outros computadores não conseguem conectar."
                : null;
            CanFixFirewall = allowed == false;
            NetworkWarning = WindowsFirewall.HasPublicNetwork()
                ? "A rede deste PC está como \"Pública\" no Windows: a liberação vale só para redes Privadas. " +
                  "Em Configurações do Windows → Rede, marque a rede como Privada."
                : null;
        }
        else
        {
            FirewallWarning = NetworkWarning = null;
            CanFixFirewall = false;
        }

        // A folder problem is shown only when the saved settings enable the folder.
        FolderProblem = _saved.FolderEnabled ? _folder.Problem : null;

        Keys.Clear();
        foreach (var key in await _integration.GetKeysAsync())
            Keys.Add(new ApiKeyRow(key));

        Imports.Clear();
        // Both logs are capped at 15 entries. The first query passes no origin and true as its
        // last argument; the second is limited to API calls.
        foreach (var entry in await _integration.GetRecentLogAsync(15, null, true))
            Imports.Add(new IntegrationLogRow(entry));
        Calls.Clear();
        foreach (var entry in await _integration.GetRecentLogAsync(15, IntegrationOrigin.Api, false))
            Calls.Add(new IntegrationLogRow(entry));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Editing permission is checked before any validation, so an unauthorized user sees no
        // field errors.
        if (!AccessUi.Allow("configuracoes.editar", "Salvar a integração (API e pasta)")) return;
        Error = Message = null;
        // Accepts 1024 through 65535. "80" and "70000" are rejected with the message below, and
        // "8443" passes.
        if (!int.TryParse(Port, out var port) || port is < 1024 or > 65535)
        {
            Error = "A porta deve ser um número entre 1024 e 65535.";
            return;
        }
        if (CustomCertificatePath.Length > 0 && !File.Exists(CustomCertificatePath))
        {
            Error = "O arquivo .pfx do certificado não foi encontrado.";
            return;
        }

        // Captured before _saved is replaced, so the firewall step can move the rule from the old
        // port to the new one.
        var previousPort = _saved.Port;
        var settings = new IntegrationSettings
        {
            ApiEnabled = ApiEnabled,
            Port = port,
            CustomCertificatePath = CustomCertificatePath.Trim(),
            ProtectedCertificatePassword = CertificatePassword.Length > 0
                ? SecretProtector.Protect(CertificatePassword)
                : CustomCertificatePath == _saved.CustomCertificatePath
                    ? _saved.ProtectedCertificatePassword
                    : null,
            FolderEnabled = FolderEnabled,
            ImportFolder = ImportFolder.Trim(),
        };
        // On an ArgumentException, _saved stays unchanged and the form remains dirty, so the user
        // can correct the input and retry.
        try
        {
            await _integration.SaveSettingsAsync(settings);
        }
        catch (ArgumentException ex)
        {
            Error = ex.Message;
            return;
        }
        _saved = settings;
        IsDirty = false;
        Message = "Salvo.";

        // Liberação do firewall: com a porta mudada, autorizar não basta — a regra antiga aponta para a
        // porta de antes e a nova continua bloqueada. Vale um prompt de administrador.
        if (settings.ApiEnabled && (await WindowsFirewall.RuleExistsAsync(port)) == false &&
            MessageBox.Show(
                $"Liberar a porta {port} no firewall do Windows (só redes Privada e Domínio)?\n\nO Windows vai pedir a confirmação de administrador.",
                "Integração", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // At this point _saved already holds the new port, so FixFirewallAsync opens the new
            // port and receives the old one.
            await FixFirewallAsync(previousPort);
        }
        await RefreshStateAsync();
    }

    [RelayCommand]
    private Task FixFirewall() => FixFirewallAsync();

    private async Task FixFirewallAsync(int? previousPort = null)
    {
        Error = null;
        // From the Fix button previousPort is null, so only the saved port is handled. After a
        // save, the old port is passed along.
        if (await WindowsFirewall.AllowPortAsync(_saved.Port, previousPort))
            Message = $"Porta {_saved.Port} liberada no firewall (redes Privada e Domínio).";
        else
            Error = "A porta não foi liberada (a confirmação de administrador foi recusada ou falhou).";
        await RefreshStateAsync();
    }

    [RelayCommand]
    private async Task CreateKeyAsync()
    {
        if (!AccessUi.Allow("configuracoes.editar", "Criar chave da API")) return;
        Error = null;
        try
        {
            // The name is validated by the service. An ArgumentException shows its message and
            // keeps the typed name.
            var created = await _integration.CreateKeyAsync(NewKeyName);
            NewKeySecret = created.Secret;
            NewKeyName = "";
            Message = $"Chave \"{created.Key.Name}\" criada. Copie agora: ela não aparece de novo.";
        }
        catch (ArgumentException ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void CopyNewKey()
    {
        if (NewKeySecret == null) return;
        Clipboard.SetText(NewKeySecret);
        Message = "Chave copiada.";
    }

    [RelayCommand]
    private void HideNewKey() => NewKeySecret = null;

    [RelayCommand]
    private async Task RevokeKeyAsync(ApiKeyRow row)
    {
        if (!AccessUi.Allow("configuracoes.editar", $"Revogar chave da API: {row.Name}")) return;
        // No is the default button, so pressing Enter does not revoke the key.
        if (MessageBox.Show(
                $"Revogar a chave \"{row.Name}\"? O sistema que usa esta chave deixa de conseguir acessar a API.",
                "Integração", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Only the revocation is issued here. Keys is not rebuilt by this method.
        await _integration.RevokeKeyAsync(row.Key.Id);
    }

    [RelayCommand]
    private void ExportCertificate()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar certificado",
            FileName = "auditor-de-midia.cer",
            Filter = "Certificado (*.cer)|*.cer",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only I/O, access and cryptography errors are caught and shown; any other exception
            // propagates.
            _host.ExportTrustCertificate(dialog.FileName);
            Message = "Certificado exportado. Instale-o no computador do sistema comercial em \"Autoridades de Certificação Raiz Confiáveis\".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Error = "Não foi possível exportar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ChooseCertificate()
    {
        // Changing the path marks the form dirty. Unless a password is typed before saving, the
        // saved password is dropped because the path differs.
        if (!AccessUi.Allow("configuracoes.editar", "Escolher certificado da TI")) return;
        var dialog = new OpenFileDialog
        {
            Title = "Certificado da TI (.pfx com a chave privada)",
            Filter = "Certificado (*.pfx;*.p12)|*.pfx;*.p12",
        };
        if (dialog.ShowDialog() == true) CustomCertificatePath = dialog.FileName;
    }

    [RelayCommand]
    private void UseOwnCertificate() => CustomCertificatePath = "";

    [RelayCommand]
    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Pasta de importação automática",
            InitialDirectory = Directory.Exists(ResolvedFolder) ? ResolvedFolder : null,
        };
        if (dialog.ShowDialog() == true) ImportFolder = dialog.FolderName;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // Creating the folder first lets Explorer open a path that does not exist yet. The
            // path is quoted so spaces survive as a single argument.
            Directory.CreateDirectory(ResolvedFolder);
            System.Diagnostics.Process.Start("explorer.exe", $"\"{ResolvedFolder}\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void CopyAddress(string address)
    {
        // Receives the clicked entry of Addresses as the command parameter.
        Clipboard.SetText(address);
        Message = "Endereço copiado.";
    }
}
