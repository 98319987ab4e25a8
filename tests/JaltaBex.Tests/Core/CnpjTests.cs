/*
 * Checks that Cnpj.Clean removes the mask and returns the 14 digits only when the check digits
 * hold, and that Format masks exactly 14 digits.
 */
using JaltaBex.Core.Licensing;
using Xunit;

namespace JaltaBex.Tests.Core;

public class CnpjTests
{
    [Theory]
    [InlineData("11.222.333/0001-81", "11222333000181")]
    [InlineData("11222333000182", null)]
    [InlineData("11.222.333/0001-8", null)]
    [InlineData("00000000000000", null)]
    [InlineData(null, null)]
    public void Clean_keeps_only_valid_check_digits(string? typed, string? digits) => Assert.Equal(digits, Cnpj.Clean(typed));

    [Fact]
    public void Format_masks_fourteen_digits_and_leaves_the_rest()
    {
        Assert.Equal("11.222.333/0001-81", Cnpj.Format("11222333000181"));
        Assert.Equal("1122", Cnpj.Format("1122"));
    }
}
