// Substituto de Calrevik.Wpf.Themes.ThemeChoice, da biblioteca de temas da Calrevik Digital (não servida por registro).
namespace Calrevik.Wpf.Themes;

/// <summary>O tema que a pessoa escolhe. System segue o Windows (claro, escuro ou alto contraste).</summary>
public enum ThemeChoice
{
    System = 0,
    Light = 1,
    Dark = 2,
}
