/*
 * Checks the shape of new confirmation codes, the lengths New refuses, and how Matches compares a
 * code with typed text.
 */
using JaltaBex.Core;
using Xunit;

namespace JaltaBex.Tests.Core;

public class ConfirmationCodeTests
{
    [Fact]
    public void New_code_is_two_halves_of_readable_characters() =>
        Assert.Matches("^[A-HJKMNP-Z2-9]{3}-[A-HJKMNP-Z2-9]{3}$", ConfirmationCode.New());

    [Fact]
    public void Odd_or_tiny_length_is_refused()
    {
        // An odd length (5) and zero are both refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => ConfirmationCode.New(5));
        Assert.Throws<ArgumentOutOfRangeException>(() => ConfirmationCode.New(0));
    }

    [Fact]
    public void Matches_ignores_case_and_separators_but_not_blank()
    {
        Assert.True(ConfirmationCode.Matches("AB3-9QF", " ab39qf "));
        Assert.False(ConfirmationCode.Matches("AB3-9QF", "AB3-9QE"));
        // If the text is blank once separators are removed, it never matches, even against another
        // blank.
        Assert.False(ConfirmationCode.Matches("-", " "));
    }
}
