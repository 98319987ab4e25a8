// Substituto de Calrevik.Wpf.Themes.ThemeManager, da biblioteca de temas da Calrevik Digital (não servida por
// registro): aplica os dicionários de recursos Themes/Light.xaml, Dark.xaml e HighContrast.xaml deste assembly.
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Calrevik.Wpf.Themes;

/// <summary>
/// Aplica ao programa o tema escolhido, trocando o dicionário de recursos do tema nos recursos da aplicação.
/// Com <see cref="ThemeChoice.System"/>, segue o modo claro/escuro dos aplicativos do Windows; o alto contraste
/// do Windows vence qualquer escolha.
/// </summary>
public sealed class ThemeManager
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private Application? _app;
    private ResourceDictionary? _current;

    public ThemeChoice Choice { get; private set; } = ThemeChoice.System;

    public AppliedTheme Applied { get; private set; } = AppliedTheme.Light;

    /// <summary>A escolha mudou (<see cref="SetChoice"/>).</summary>
    public event EventHandler? ChoiceChanged;

    /// <summary>O tema aplicado mudou (escolha ou Windows).</summary>
    public event EventHandler? ThemeChanged;

    /// <summary>Liga o gerenciador à aplicação, aplica a escolha e passa a seguir as mudanças do Windows.</summary>
    public void Initialize(Application app, ThemeChoice choice)
    {
        _app = app;
        Choice = choice;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
        app.Exit += (_, _) =>
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
        };
        Apply(force: true);
    }

    public void SetChoice(ThemeChoice choice)
    {
        if (choice == Choice)
        {
            return;
        }
        Choice = choice;
        ChoiceChanged?.Invoke(this, EventArgs.Empty);
        Apply(force: false);
    }

    /// <summary>Lê a escolha guardada como texto ("System", "Light", "Dark"); vazio ou desconhecido vira System.</summary>
    public static ThemeChoice ParseChoice(string? text) =>
        Enum.TryParse<ThemeChoice>(text, ignoreCase: true, out var choice) && Enum.IsDefined(choice) ? choice : ThemeChoice.System;

    private AppliedTheme Resolve()
    {
        if (SystemParameters.HighContrast)
        {
            return AppliedTheme.HighContrast;
        }
        return Choice switch
        {
            ThemeChoice.Light => AppliedTheme.Light,
            ThemeChoice.Dark => AppliedTheme.Dark,
            _ => WindowsAppsUseLight() ? AppliedTheme.Light : AppliedTheme.Dark,
        };
    }

    private static bool WindowsAppsUseLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // Sem o valor (Windows antigo), o Windows é claro.
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return true;
        }
    }

    private void Apply(bool force)
    {
        if (_app is null)
        {
            return;
        }
        var applied = Resolve();
        if (!force && applied == Applied && _current is not null)
        {
            return;
        }
        var dictionary = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Calrevik.Wpf.Themes;component/Themes/{applied}.xaml", UriKind.Absolute),
        };
        var merged = _app.Resources.MergedDictionaries;
        var index = _current is null ? -1 : merged.IndexOf(_current);
        if (index >= 0)
        {
            merged[index] = dictionary;
        }
        else
        {
            // Primeiro: os dicionários do programa, que vêm depois, podem usar e sobrepor as chaves do tema.
            merged.Insert(0, dictionary);
        }
        _current = dictionary;
        var changed = applied != Applied;
        Applied = applied;
        if (changed || force)
        {
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.Accessibility)
        {
            _app?.Dispatcher.BeginInvoke(() => Apply(force: false));
        }
    }

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SystemParameters.HighContrast))
        {
            _app?.Dispatcher.BeginInvoke(() => Apply(force: false));
        }
    }
}
