/*
 * Tests RecoveryCode. New codes are four hyphen-joined blocks of four characters from an alphabet
 * without I, O, 0 and 1. Normalize upper-cases and regroups spaced or tabbed input, and returns
 * null for null, for a code that is too short, and for characters outside the alphabet.
 */
using JaltaBex.Core.Access;
using Xunit;

namespace JaltaBex.Tests.Core;

public class RecoveryCodeTests
{
    [Fact]
    public void New_code_is_four_readable_blocks_and_already_canonical()
    {
        var code = RecoveryCode.New();
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}(-[A-HJ-NP-Z2-9]{4}){3}$", code);
        Assert.Equal(code, RecoveryCode.Normalize(code));
    }

    [Fact]
    public void Normalize_accepts_the_code_as_dictated() =>
        Assert.Equal("AB3K-WT7M-92XF-PQ4R", RecoveryCode.Normalize(" ab3k wt7m-92xf\tpq4r "));

    [Theory]
    [InlineData(null)]
    [InlineData("AB3K-WT7M-92XF-PQ4")]
    [InlineData("AB3K-WT7M-92XF-PQ40")]
    public void Normalize_refuses_what_is_not_our_code(string? typed) => Assert.Null(RecoveryCode.Normalize(typed));
}
