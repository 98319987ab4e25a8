/*
 * Backs the About screen with the installed version and the update service. Refresh rebuilds all
 * displayed state from UpdateService. It runs at construction, after each manual check, and
 * whenever the service raises Changed. UpdateNowAsync checks permission and asks for confirmation,
 * then downloads with progress and launches the installer. Then it closes the app so the installer
 * can replace files. IsBusy disables both commands while either one runs.
 */
using System.Collections.ObjectModel;
using System.IO;
using JaltaBex.App.Access;
using JaltaBex.App.Updates;
using JaltaBex.Core.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Tela "Sobre": versão instalada e serviço de atualização (verificar e atualizar).</summary>
public partial class UpdateViewModel : ObservableObject
{
    private readonly UpdateService _updates;

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string? _lastCheckText;
    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private string? _availableText;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _showProgress;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(UpdateNowCommand))]
    private bool _isBusy;

    public string CurrentVersion => _updates.CurrentVersion;
    public ObservableCollection<string> Notes { get; } = [];

    public UpdateViewModel(UpdateService updates)
    {
        _updates = updates;
        // Changed may be raised from any thread, so Refresh is queued on the UI dispatcher rather
        // than called directly.
        _updates.Changed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    private void Refresh()
    {
        var available = _updates.Available;
        HasUpdate = available != null;
        // Priority of the status text: an available version first, then the last error, then "not
        // yet checked" when there has been no check, otherwise "up to date".
        StatusText = available != null
            ? "Nova versão disponível: " + available.Versao
            : (_updates.LastError is { } err
                ? "Não foi possível verificar: " + err
                : (_updates.LastCheckLocal is null ? "Ainda não verificado." : "Você está com a versão mais recente."));
        AvailableText = available == null ? null
            : $"Versão {available.Versao} · publicada em {available.Data:dd/MM/yyyy} · {available.Tamanho / 1048576.0:N0} MB";
        LastCheckText = _updates.LastCheckLocal is { } last
            ? $"Última verificação: {last:dd/MM/yyyy HH:mm} (automática uma vez por dia)"
            : null;
        // Cleared and refilled on every refresh, so the list is empty whenever no update is
        // available.
        Notes.Clear();
        foreach (var n in available?.Novidades ?? [])
            Notes.Add(n);
    }

    private bool NotBusy() => !IsBusy;

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task CheckAsync()
    {
        IsBusy = true;
        Message = null;
        // Refresh runs after the finally block; if CheckAsync throws, IsBusy is still reset, but
        // Refresh is skipped and the exception propagates.
        try { await _updates.CheckAsync(); }
        finally { IsBusy = false; }
        Refresh();
    }

    [RelayCommand(CanExecute = nameof(NotBusy))]
    private async Task UpdateNowAsync()
    {
        // The permission check comes first, so a user without access sees no confirmation and
        // nothing is downloaded.
        if (!AccessUi.Allow("sobre.atualizar", "Atualizar o programa")) return;
        var available = _updates.Available;
        // Available is read once and used for the dialog, the download and the installer, so a
        // later refresh cannot swap the version midway.
        if (available == null) return;
        if (System.Windows.MessageBox.Show(
                $"Atualizar o Auditor de Mídia para a versão {available.Versao}?\n\n" +
                "• O instalador é baixado e conferido (assinatura da Calrevik Digital).\n" +
                "• É feito um backup do banco de dados.\n" +
                "• O programa fecha, as gravações param por cerca de 1 minuto e o Windows pede a confirmação de administrador.\n" +
                "• Ao terminar, o Auditor de Mídia abre de novo e volta a gravar.\n\n" +
                "Os horários da grade durante a atualização ficam como \"Sem gravação\" na auditoria.",
                "Atualizar o Auditor de Mídia",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
            return;

        IsBusy = true;
        ShowProgress = true;
        Message = "Baixando o instalador…";
        MessageIsError = false;
        try
        {
            // The download reports p scaled by 100, so a report of 0.25 shows as 25 on the
            // progress bar.
            var progress = new Progress<double>(p => Progress = p * 100);
            var path = await _updates.DownloadAsync(available, progress);
            Message = "Instalador conferido. Fazendo backup e iniciando a instalação…";
            MessageIsError = false;
            // A false result is reported as a refusal at the Windows elevation prompt, shown as an
            // error and ending the command.
            if (!await _updates.LaunchInstallerAsync(path))
            {
                Message = "Atualização cancelada na confirmação do Windows. Nada foi alterado.";
                MessageIsError = true;
                return;
            }
            // O instalador roda fora do app: fechar agora para ele trocar os arquivos.
            if (System.Windows.Application.Current is App app)
                await app.ExitForUpdateAsync();
        }
        catch (UpdateException ex)
        {
            Message = ex.Message;
            MessageIsError = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Message = "Não foi possível baixar a atualização: " + ex.Message;
            MessageIsError = true;
        }
        finally
        {
            // This also runs after ExitForUpdateAsync returns, so the busy flag and progress bar
            // are reset in every case.
            IsBusy = false;
            ShowProgress = false;
        }
    }
}
