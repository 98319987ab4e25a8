using System.Data.Common;
using System.IO;
using Calrevik.Wpf.Themes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>
/// Estado de aparência do cabeçalho: a escolha de tema entre
/// {Sistema, Escuro, Claro} e o banner de alto contraste.
/// </summary>
/// <remarks>
/// A decisão fica em <see cref="ThemeManager"/>, e a gravação da preferência,
/// em <see cref="UserThemeService"/>.
/// </remarks>
public class AppearanceViewModel : ObservableObject
{
    private readonly ThemeManager _themes;
    private readonly UserThemeService _userThemes;

    public AppearanceViewModel(ThemeManager themes, UserThemeService userThemes)
    {
        _themes = themes;
        _userThemes = userThemes;

        // Property notifications for the banner follow the applied theme, not the choice, so a
        // system switch into high contrast shows it with no radio change.
        _themes.ThemeChanged += (_, _) => OnPropertyChanged(nameof(HighContrastActive));
        // The radios are refreshed from the manager's event, so a choice set elsewhere also
        // updates all three.
        _themes.ChoiceChanged += (_, _) => NotifyChoice();
    }

    /// <summary>Radio <c>Sistema</c> do cabeçalho: segue o Windows.</summary>
    public bool IsSystem
    {
        get => _themes.Choice == ThemeChoice.System;
        // A radio binding also writes false to the option being unchecked; ignoring false keeps
        // that from changing the choice.
        set { if (value) Choose(ThemeChoice.System); }
    }

    /// <summary>Radio <c>Escuro</c> do cabeçalho.</summary>
    public bool IsDark
    {
        get => _themes.Choice == ThemeChoice.Dark;
        set { if (value) Choose(ThemeChoice.Dark); }
    }

    /// <summary>Radio <c>Claro</c> do cabeçalho.</summary>
    public bool IsLight
    {
        get => _themes.Choice == ThemeChoice.Light;
        set { if (value) Choose(ThemeChoice.Light); }
    }

    /// <summary>
    /// O banner de alto contraste do cabeçalho aparece enquanto o tema aplicado
    /// for o de Alto Contraste.
    /// </summary>
    public bool HighContrastActive => _themes.Applied == AppliedTheme.HighContrast;

    /// <summary>
    /// Async void because it runs from a property setter; exceptions outside the filtered types
    /// escape to the dispatcher.
    /// </summary>
    private async void Choose(ThemeChoice choice)
    {
        // Um radio reafirmado não escreve o banco à toa, nem repinta.
        if (_themes.Choice == choice) return;

        // The session theme changes before the save, so the switch is visible even when saving
        // fails or is slow.
        _themes.SetChoice(choice);
        try
        {
            await _userThemes.SaveChoiceAsync(choice);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or DbException)
        {
            // A preferência é conforto: a falha ao gravar não desfaz a troca da sessão.
        }
    }

    /// <summary>As três opções mudam juntas.</summary>
    private void NotifyChoice()
    {
        OnPropertyChanged(nameof(IsSystem));
        OnPropertyChanged(nameof(IsDark));
        OnPropertyChanged(nameof(IsLight));
    }
}
