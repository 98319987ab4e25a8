using System.IO;
using JaltaBex.App.Access;
using JaltaBex.Audio;
using JaltaBex.Core;
using JaltaBex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Uma pasta que o reset apagaria, já com o tamanho e como é usada.</summary>
public record ResetFolderRow(string Label, string Path, string Detail, bool IsRefused);

/// <summary>
/// Reset de fábrica (a licença fica). Abre um diálogo que mostra exatamente o que será
/// apagado, banco de dados + pastas de áudio/exportações/FTP, e o que é mantido:
/// a licença, os backups do banco, os logs, os modelos de
/// transcrição e o que já foi publicado no FTP. Só confirma com dois códigos digitados de propósito
/// (e com o app se reiniciando em seguida, onde só roda o que ficou agendado).
/// </summary>
public partial class SystemResetViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly RecorderManager _recorders;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isLoadingPlan;
    [ObservableProperty] private IReadOnlyList<ResetFolderRow> _folders = Array.Empty<ResetFolderRow>();
    [ObservableProperty] private string _databaseText = "";
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private string _keptText = "";
    [ObservableProperty] private string? _recordingWarning;
    [ObservableProperty] private string? _error;

    /// <summary>Os dois códigos aleatórios são gerados na hora que o diálogo abre.</summary>
    [ObservableProperty] private string _code1 = "";
    [ObservableProperty] private string _code2 = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Code1Matches))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string? _typed1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Code2Matches))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private string? _typed2;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isResetting;

    /// <summary>
    /// Set only after a plan loads without error, so a failed or still-loading plan keeps the
    /// confirm button disabled.
    /// </summary>
    private bool _planReady;

    public SystemResetViewModel(SettingsService settings, RecorderManager recorders)
    {
        _settings = settings;
        _recorders = recorders;
    }

    public bool Code1Matches => ConfirmationCode.Matches(Code1, Typed1);
    /// <summary>
    /// Code2 only counts as matched once Code1 matches, which forces the codes to be entered in
    /// order.
    /// </summary>
    public bool Code2Matches => Code1Matches && ConfirmationCode.Matches(Code2, Typed2);

    /// <summary>
    /// Code2Matches depends on Typed1 as well, so it has to be re-raised whenever the first field
    /// changes.
    /// </summary>
    partial void OnTyped1Changed(string? value) => OnPropertyChanged(nameof(Code2Matches));

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (!AccessUi.Allow("sistema.resetar", "Abrir o reset do sistema"))
            return;

        Error = null;
        Typed1 = Typed2 = null;
        Code1 = ConfirmationCode.New(SystemReset.CodeLength);
        do
        {
            Code2 = ConfirmationCode.New(SystemReset.CodeLength);
        } while (ConfirmationCode.Matches(Code1, Code2));

        _planReady = false;
        Folders = Array.Empty<ResetFolderRow>();
        // Old plan text is cleared before loading, so a failed load never shows figures left over
        // from an earlier opening.
        DatabaseText = TotalText = KeptText = "";
        IsOpen = true;
        IsLoadingPlan = true;
        try
        {
            var current = await _settings.GetAsync();
            // Plan walks folders and sums file sizes, so it runs off the UI thread to keep the
            // dialog responsive.
            var plan = await Task.Run(() => SystemReset.Default.Plan(current));

            Folders = plan.Folders.Select(f => new ResetFolderRow(f.Label, f.Path,
                f.Refused is not null ? $"Não será apagada: {f.Refused}."
                    : f.Files == 0 ? "Vazia (será mantida, vazia)."
                    : $"{f.Files:N0} arquivo(s) · {Size(f.Bytes)}",
                f.Refused is not null)).ToList();
            DatabaseText = $"Banco de dados ({Size(plan.DatabaseBytes)}): entradas, spots, grade, "
                + "resultados da auditoria, transcrições, fontes de streaming e todas as " +
                "configurações. Será recriado vazio.";
            TotalText = "Total a apagar: " + Size(plan.TotalBytes);
            KeptText = "Mantidos: a licença, os backups do banco (" + plan.BackupRoot + "), os logs, "
                + "os modelos de transcrição e o que já foi publicado no FTP.";

            // A gravação não impede o reset: o programa reinicia em seguida.
            var recording = _recorders.Recorders.Count;
            RecordingWarning = recording > 0
                ? $"{recording} entrada(s) gravando agora: a gravação para e o programa reinicia sozinho."
                : null;
            _planReady = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Error = "Não foi possível levantar o que será apagado: " + ex.Message;
        }
        finally
        {
            IsLoadingPlan = false;
            // _planReady is a plain field with no change notification, so CanExecute must be
            // refreshed by hand once loading ends.
            ConfirmCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        Typed1 = Typed2 = null;
        Error = null;
    }

    private bool CanConfirm() => _planReady && !IsResetting && Code1Matches && Code2Matches;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        // Permission is checked again at confirm time, not just when the dialog opens, because the
        // command can run long after opening.
        if (!AccessUi.Allow("sistema.resetar", "Confirmar o reset do sistema"))
            return;

        Error = null;
        IsResetting = true;
        try
        {
            // Os códigos digitados entram no agendamento.
            SystemReset.Default.Schedule(Code1, Typed1!, Code2, Typed2!);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            // IsResetting goes back to false only on failure, so the user can retry. On success it
            // stays true while the app restarts.
            IsResetting = false;
            return;
        }
        if (System.Windows.Application.Current is App app)
            await app.RestartForResetAsync();
    }

    /// <summary>
    /// Binary units are used, so 1,572,864 bytes shows as "1.5 MB" and 2,048 bytes as "2 KB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1L << 30
        ? $"{bytes / (double)(1L << 30):N1} GB"
        : bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):N1} MB"
        : bytes >= 1 << 10 ? $"{bytes / 1024d:N0} KB"
        : bytes + " bytes";
}
