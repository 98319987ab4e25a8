/*
 * Builds the per-spot audit PDF from the filter's choices. Generation checks the period, loads the
 * report through the service, asks for confirmation when the row count is large, renders the PDF
 * on a thread-pool thread, then opens the file. One CancellationTokenSource exists only while a
 * generation runs; Cancel triggers it and the finally block disposes and clears it. IsBusy blocks
 * a second generation, and LastPath, set only after a successful render, is what Open and
 * OpenFolder act on.
 */
using System.Diagnostics;
using System.IO;
using JaltaBex.Data;
using JaltaBex.Reporting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>Relatório "Auditoria por spot" em PDF: um grupo por spot, com as inserções auditadas.
/// Pede confirmação acima de [ConfirmRows] linhas e gera o PDF numa thread de fundo.</summary>
public partial class SpotReportViewModel : ObservableObject
{
    /// <summary>Acima disso o PDF fica pesado (e lento de abrir) — pergunta antes de gerar.</summary>
    private const int ConfirmRows = 5_000;

    private readonly SpotReportService _service;
    private readonly SettingsService _settings;
    /// <summary>
    /// Null whenever no generation is running, so Cancel then does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public SpotReportViewModel(InputService inputs, ScheduleService schedule, SpotReportService service, SettingsService settings)
    {
        _service = service;
        _settings = settings;
        // O filtro do relatório de spot mostra a lista de spots.
        Filter = new ReportFilterViewModel(inputs, schedule) { ShowSpots = true };
    }

    public ReportFilterViewModel Filter { get; }

    public Task LoadAsync() => Filter.LoadAsync();

    // Observable properties
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(GenerateCommand))] private bool _isBusy;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _stage;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _doneMessage;
    [ObservableProperty] private string? _lastPath;

    private bool CanGenerate() => !IsBusy;

    /// <summary>Gera o PDF na hora da chamada. A renderização roda numa thread de fundo, com a UI só
    /// recebendo o progresso do PDF.</summary>
    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        // Clears the previous run's messages so an old success line never shows next to a new
        // error.
        Error = DoneMessage = null;

        // TryGetPeriod returns an error message, or null when the period is valid; the pattern
        // matches only a non-null message.
        if (Filter.TryGetPeriod(out var from, out var until) is { } periodError)
        {
            Error = periodError;
            return;
        }
        // Counts days inclusively: from the 1st to the 3rd gives 3 - 1 + 1 = 3 days. The check
        // runs before any data is loaded.
        if (until.DayNumber - from.DayNumber + 1 > SpotReportService.MaxDays)
        {
            Error = $"O período máximo é de {SpotReportService.MaxDays} dias.";
            return;
        }

        var request = new SpotReportRequest(from, until, Filter.InputId, Filter.Advertiser, Filter.SpotIds);

        // Setting IsBusy disables GenerateCommand, so a second run cannot replace _cts while this
        // one is in flight.
        IsBusy = true;
        Progress = 0;
        Stage = "Lendo a auditoria…";
        _cts = new CancellationTokenSource();
        try
        {
            try
            {
                var report = await _service.LoadAsync(request, Filter.SpotNames, _cts.Token);

                // The finally block still resets the busy state on this early return.
                if (report.Sections.Count == 0)
                {
                    Error = "Nenhum item auditado neste período com os filtros escolhidos.";
                    return;
                }

                if (report.Rows > ConfirmRows)
                {
                    var go = System.Windows.MessageBox.Show(
                        $"O relatório terá {report.Rows:N0} linhas em {report.Sections.Count} spot(s). Gerar mesmo assim?",
                        "Auditoria por spot", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
                    // The dialog defaults to No; any answer other than Yes stops quietly, with no
                    // error message.
                    if (go != System.Windows.MessageBoxResult.Yes)
                        return;
                }

                Stage = $"Gerando o PDF ({report.Sections.Count} spot(s), {report.Rows:N0} linha(s))…";
                // Files go under ExportsRoot/Relatorios/Spots, named by the service from the
                // request and the input name.
                var reports = Path.Combine((await _settings.GetAsync()).ExportsRoot, "Relatorios", "Spots");
                var path = Path.Combine(reports, SpotReportService.DefaultFileName(request, Filter.InputName));
                // Copies the token to a local so the background lambda does not read _cts, which
                // the finally block sets to null.
                var ct = _cts.Token;
                // The token goes to both Task.Run and Render, so cancellation can stop the task
                // before it starts or while it renders.
                await Task.Run(() => SpotReportPdfRenderer.Render(report, path,
                    new Progress<double>(p => Progress = p), ct), ct);

                // Set only after the render finishes, so an aborted run leaves the previous file
                // as LastPath.
                LastPath = path;
                DoneMessage = $"Gerado: {Path.GetFileName(path)} ({report.Sections.Count} spot(s), {report.Rows:N0} item(ns))";
                Open();
            }
            catch (OperationCanceledException)
            {
                // Cancellation during either loading or rendering ends up here.
                DoneMessage = "Geração cancelada.";
                return;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Período demais, banco indisponível (ObjectDisposedException é InvalidOperationException),
                // etc. — mensagem limpa, igual à dos outros relatórios.
                Error = "Não foi possível gerar o PDF: " + ex.Message;
                return;
            }
        }
        finally
        {
            // Runs on every exit, including the early returns for an empty or declined report.
            IsBusy = false;
            Stage = null;
            // Disposing and then nulling makes a Cancel after the run finishes a no-op.
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Open()
    {
        // Checks the file still exists, since it may have been moved or deleted after generation;
        // shell execute opens it in the default PDF viewer.
        if (LastPath != null && File.Exists(LastPath))
            Process.Start(new ProcessStartInfo(LastPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Explorer's /select argument opens the folder with the file highlighted.
        if (LastPath != null && File.Exists(LastPath))
            Process.Start("explorer.exe", $"/select,\"{LastPath}\"");
    }
}
