/*
 * Pairs any value with the text shown for it, both settable at init.
 */
namespace JaltaBex.App.ViewModels;

public record Option<T>(T Value, string Text)
{
    public T Value { get; init; } = Value;
    public string Text { get; init; } = Text;
}
