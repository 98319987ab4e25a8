// Substituto de Calrevik.Wpf.Themes.AppliedTheme, da biblioteca de temas da Calrevik Digital (não servida por registro).
namespace Calrevik.Wpf.Themes;

/// <summary>O tema de fato aplicado. HighContrast vale sempre que o Windows está em alto contraste.</summary>
public enum AppliedTheme
{
    Light = 0,
    Dark = 1,
    HighContrast = 2,
}
