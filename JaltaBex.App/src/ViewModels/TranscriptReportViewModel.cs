/*
 * Generates the transcript report as a PDF. Filter supplies the period, input and advertiser.
 * GenerateAsync checks the range and loads the report through the service, then asks for
 * confirmation when the report is large. It renders the file off the UI thread into the exports
 * folder and opens it. The command is disabled while IsBusy is set, and Cancel reaches the running
 * generation through the shared _cts.
 */
using System.Diagnostics;
using System.IO;
using JaltaBex.Data;
using JaltaBex.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Geração do relatório de transcrições (a fala dos spots) em PDF.</summary>
public partial class TranscriptReportViewModel(
    InputService inputs,
    ScheduleService schedule,
    TranscriptReportService service,
    SettingsService settings)
    : ObservableObject
{
    /// <summary>Avisa antes de gerar PDFs muito grandes.</summary>
    private const int ConfirmPages = 300;

    public ReportFilterViewModel Filter { get; } = new(inputs, schedule)
    {
        ShowTimes = true,
        AdvertiserHint = "Na transcrição, escolhe de quais anunciantes aparecem as linhas dos spots detectados. O texto falado aparece sempre.",
    };

    /// <summary>
    /// Set when a generation starts and cleared in its finally block; while it is null, Cancel does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private bool _isBusy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _stage;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _doneMessage;
    [ObservableProperty] private string? _lastPath;

    public Task LoadAsync() => Filter.LoadAsync();

    private bool CanGenerate() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        Error = DoneMessage = null;
        // TryGetRange returns an error text or null, and a non-null text stops generation before
        // any work starts.
        var range = Filter.TryGetRange(out var from, out var to);
        if (range != null)
        {
            Error = range;
            return;
        }
        var startDate = DateOnly.FromDateTime(from);
        // Subtracting one minute makes an end at exactly midnight count toward the previous day.
        // For example, 1 March 00:00 to 3 March 00:00 covers 1–2 March.
        var endDate = DateOnly.FromDateTime(to.AddMinutes(-1));
        // The day count is inclusive: 1 to 2 March gives 2 − 1 + 1 = 2 days, checked against the
        // request's limit.
        if (endDate.DayNumber - startDate.DayNumber + 1 > TranscriptReportRequest.MaxDays)
        {
            Error = $"O período máximo é de {TranscriptReportRequest.MaxDays} dias.";
            return;
        }
        var request = new TranscriptReportRequest(startDate, endDate, Filter.InputId, Filter.Advertiser,
            from, to);

        IsBusy = true;
        Progress = 0;
        Stage = "Lendo a transcrição…";
        // The local copy is what the finally block disposes, even if _cts has been replaced or
        // cleared by then.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            var report = await service.LoadAsync(request, cts.Token);
            // Returning here still runs the finally block, so the busy state and stage are reset.
            if (report.Lines == 0)
            {
                Error = "Nenhuma transcrição neste período. Confira se a transcrição contínua está ligada para a entrada (Configurações → Transcrição); os textos seguem a retenção das gravações.";
                return;
            }
            // The dialog defaults to No, and any answer other than Yes returns before a file is
            // written.
            if (report.EstimatedPages > ConfirmPages &&
                System.Windows.MessageBox.Show(
                    $"O relatório terá cerca de {report.EstimatedPages} páginas ({report.Lines:N0} minutos com fala). Gerar mesmo assim?",
                    "Transcrição do áudio", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                    System.Windows.MessageBoxResult.No)
                    != System.Windows.MessageBoxResult.Yes)
                return;

            Stage = $"Gerando o PDF (cerca de {report.EstimatedPages} página(s))…";
            var current = await settings.GetAsync();
            var folder = Path.Combine(current.ExportsRoot, "Relatorios", "Transcricao");
            var fileName = TranscriptReportService.DefaultFileName(request, Filter.InputName);
            var path = Path.Combine(folder, fileName);
            var token = cts.Token;
            // Rendering runs on the thread pool, and the same token goes to both Task.Run and
            // Render, so cancelling stops either one.
            await Task.Run(
                () => TranscriptPdfRenderer.Render(
                    report, path, new Progress<double>(p => Progress = p), token), token);

            LastPath = path;
            DoneMessage = $"Gerado: {fileName} ({report.Sections.Count} entrada(s), {report.Lines:N0} minuto(s) com fala)";
            // Opens the new file right away by reusing the Open command's logic.
            Open();
        }
        catch (OperationCanceledException)
        {
            DoneMessage = "Geração cancelada.";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Error = "Não foi possível gerar o PDF: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            Stage = null;
            cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Open()
    {
        // Checking that the file exists means a click after the file was moved or deleted does
        // nothing.
        if (LastPath != null && File.Exists(LastPath))
            Process.Start(new ProcessStartInfo(LastPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // explorer's /select switch opens the folder with the file highlighted; the quotes keep
        // paths with spaces intact.
        if (LastPath != null && File.Exists(LastPath))
            Process.Start("explorer.exe", "/select,\"" + LastPath + "\"");
    }
}
