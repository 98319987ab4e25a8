/*
 * Handles the live-read side of the spot editor: choosing the kind for a spot not yet saved, a
 * warning when the chosen input has continuous transcription off, and a test against past
 * transcriptions. The test parses the mandatory items and fetches the input's transcribed phrases
 * for the last LiveReadTestDays days through the auditor. It then runs the matcher off the UI
 * thread and turns the result into a summary line and an excerpt. Switching the kind swaps the
 * default tolerance and clears any earlier test result, so a result never outlives the kind it was
 * run for.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using JaltaBex.Core;
using JaltaBex.Core.Entities;
using JaltaBex.Core.LiveRead;
using JaltaBex.Matching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Parte do Cadastro de Spots que trata do testemunhal: os itens obrigatorios, o roteiro e o
/// teste que conta no passado de uma entrada quantas vezes cada item seria encontrado.
/// </summary>
public partial class SpotsViewModel
{
    /// <summary>
    /// Width of the test window in days, counted back from the current UTC time; it is also shown
    /// in every summary message.
    /// </summary>
    private const int LiveReadTestDays = 3;

    /// <summary>
    /// Muda o tipo no cadastro: spot gravado ou testemunhal. So vale para um spot ainda nao salvo.
    /// </summary>
    [RelayCommand]
    private void SetKind(string? kind)
    {
        // IsExisting is true once EditingId is nonzero, so the kind of a saved spot can no longer
        // change; any value other than "testemunhal", null included, selects a recorded spot.
        if (!IsExisting)
            IsLiveRead = kind == "testemunhal";
    }

    public bool IsRecorded => !IsLiveRead;

    public bool CanChooseKind => !IsExisting;

    /// <summary>
    /// Null hides the warning, and it is null for recorded spots or when no input is chosen; the
    /// pattern also binds the input so its Name can go into the text.
    /// </summary>
    public string? LiveReadWarning =>
        IsLiveRead && EditorInput is { ContinuousTranscription: false } input
            ? $"A transcrição contínua está desligada em \"{input.Name}\". Ligue-a em Entradas para cadastrar testemunhal nesta emissora."
            : null;

    [ObservableProperty] private string? _liveReadTestSummary;
    [ObservableProperty] private string? _liveReadTestExcerpt;

    partial void OnEditorInputChanged(AudioInput? value)
    {
        // LiveReadWarning is computed from EditorInput, so the view only refreshes it when it is
        // re-raised here.
        OnPropertyChanged(nameof(LiveReadWarning));
    }

    partial void OnIsLiveReadChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRecorded));
        OnPropertyChanged(nameof(LiveReadWarning));
        // a tolerancia padrao acompanha o tipo enquanto nao foi mudada a mao
        string recordedTolerance = AuditRules.DefaultToleranceSeconds.ToString(CultureInfo.InvariantCulture);
        // The tolerance moves with the kind only while it still holds the other kind's default:
        // switching to live read turns the recorded default into "600", and switching back turns
        // "600" into the recorded default. A hand-typed value such as "90" is kept on both
        // switches.
        string liveReadTolerance = 600.ToString(CultureInfo.InvariantCulture);
        if (value && Tolerance == recordedTolerance)
            Tolerance = liveReadTolerance;
        else if (!value && Tolerance == liveReadTolerance)
            Tolerance = recordedTolerance;
        // A result from the previous kind no longer applies to the form.
        LiveReadTestSummary = LiveReadTestExcerpt = null;
    }

    /// <summary>
    /// Busca retroativa: procura o testemunhal nas frases transcritas da entrada nos ultimos dias.
    /// </summary>
    [RelayCommand]
    private async Task TestLiveReadAsync()
    {
        // Both outputs are cleared first, so no old result stays on screen after a validation
        // message.
        LiveReadTestSummary = null;
        LiveReadTestExcerpt = null;
        if (EditorInput is null)
        {
            LiveReadTestSummary = "Escolha a entrada (emissora).";
            return;
        }

        // An empty item list stops here with a hint, because the matcher would have nothing to
        // count.
        var items = JaltaBex.Core.LiveRead.LiveReadItems.Parse(LiveReadItems);
        if (items.Count == 0)
        {
            LiveReadTestSummary = "Informe os itens obrigatórios, um por linha.";
            return;
        }

        // The duration is read with pt-BR rules, so "90,5" becomes 90.5; anything unparsable falls
        // back to 60, and no range check is made here, unlike on save.
        double seconds = double.TryParse(LiveReadSeconds,
            NumberStyles.Number, PtBr, out var parsed) ? parsed : 60;

        IsBusy = true;
        try
        {
            // The window runs from LiveReadTestDays days before now up to now, in UTC.
            var now = DateTime.UtcNow;
            var phrases = await _liveReads.PhrasesAsync(
                EditorInput.Id, now.AddDays(-LiveReadTestDays), now);
            if (phrases.Count == 0)
            {
                LiveReadTestSummary =
                    $"Nada transcrito em {EditorInput.Name} nos últimos {LiveReadTestDays} dias: ligue a transcrição contínua da entrada.";
                return;
            }

            // metade dos itens, arredondada para cima, e no minimo um
            int minItems = Math.Max(1, (items.Count + 1) / 2);
            // Example: 5 items give (5+1)/2 = 3, 4 items give 2, 1 item gives 1. The matching runs
            // on the thread pool to keep the UI responsive, and the script is passed only when it
            // has non-blank text.
            var matches = await Task.Run(() =>
                LiveReadMatcher.FindAll(items, phrases,
                    LiveReadMatcher.GroupSpan(seconds), minItems,
                    string.IsNullOrWhiteSpace(Script) ? null : Script));

            // Matches are counted as complete or partial; partial is the total minus complete.
            int complete = matches.Count(m => m.IsComplete);
            if (matches.Count == 0)
            {
                LiveReadTestSummary =
                    $"Nenhuma ocorrência nos últimos {LiveReadTestDays} dias ({phrases.Count:N0} frases transcritas). " +
                    "Se o testemunhal já foi ao ar, confira a grafia dos itens e acrescente variações.";
                return;
            }

            // Complete matches rank before partial ones, and the latest start wins among equals;
            // for example, a complete match from two days ago beats a partial one from an hour
            // ago.
            var best = matches.OrderByDescending(m => m.IsComplete)
                              .ThenByDescending(m => m.StartUtc).First();
            // Missing holds indexes into items, which is why each one is looked up as items[i] to
            // print its label.
            var miss = best.Missing.Count == 0
                ? ""
                : " Faltou: " + string.Join(", ", best.Missing.Select(i => $"\"{items[i].Label}\"")) + ".";
            LiveReadTestSummary =
                $"Nos últimos {LiveReadTestDays} dias: {complete} completo(s) e {matches.Count - complete} parcial(is). " +
                $"Exemplo de {best.StartUtc.ToLocalTime():dd/MM HH:mm}: {best.Found.Count} de {items.Count} itens.{miss}";
            LiveReadTestExcerpt = best.Excerpt;
        }
        catch (Exception ex)
        {
            // Any failure, from the fetch or the matcher, ends up as a message instead of
            // propagating to the command.
            LiveReadTestSummary = $"Não foi possível testar: {ex.Message}";
        }
        finally
        {
            // Runs on every exit, including the early returns, so IsBusy never stays set.
            IsBusy = false;
        }
    }
}
