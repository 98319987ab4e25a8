/*
 * Checks InputMasks as the user types. It covers digits grouped into dates, times and time lists,
 * plausibility of partial entries, validation messages for finished text, and where the caret
 * goes.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class InputMasksTests
{
    [Theory]
    [InlineData(MaskKind.Date, "240", "24/0")]
    [InlineData(MaskKind.Date, "24/07/20261", "24/07/2026")]
    [InlineData(MaskKind.TimeList, "090114301", "09:01, 14:30, 1")]
    [InlineData(MaskKind.Integer, "1a2b3", "123")]
    public void Format_groups_digits_as_typed(MaskKind kind, string typed, string shown) =>
        Assert.Equal(shown, InputMasks.Format(kind, typed));

    [Theory]
    [InlineData(MaskKind.Date, "3", true)]
    [InlineData(MaskKind.Date, "312", false)]
    [InlineData(MaskKind.Date, "241220261", false)]
    [InlineData(MaskKind.TimeSeconds, "23596", false)]
    [InlineData(MaskKind.TimeList, "09013", false)]
    public void IsPlausible_stops_impossible_components(MaskKind kind, string digits, bool ok) =>
        Assert.Equal(ok, InputMasks.IsPlausible(kind, digits));

    [Theory]
    [InlineData(MaskKind.Date, "", null)]
    [InlineData(MaskKind.Date, "24/07", "Data incompleta. Use dd/mm/aaaa.")]
    [InlineData(MaskKind.Date, "29/02/2025", "A data 29/02/2025 não existe.")]
    [InlineData(MaskKind.Date, "29/02/2024", null)]
    [InlineData(MaskKind.Time, "2460", "A hora 24:60 não existe.")]
    [InlineData(MaskKind.TimeSeconds, "12:00:6", "Hora incompleta. Use hh:mm:ss.")]
    [InlineData(MaskKind.TimeList, "0900, 14:3", "Hora incompleta: 14:3. Use hh:mm.")]
    public void Validate_reports_incomplete_or_impossible_values(MaskKind kind, string text, string? message) =>
        Assert.Equal(message, InputMasks.Validate(kind, text));

    [Fact]
    public void Caret_sits_after_the_last_typed_digit() => Assert.Equal(4, InputMasks.CaretAfterDigits("24/0", 3));
}
