/*
 * Checks PasswordHasher's salted hashing at a given iteration count, Verify returning false on
 * damaged records, and the length and space rules of Problem.
 */
using JaltaBex.Core.Access;
using Xunit;

namespace JaltaBex.Tests.Core;

public class PasswordHasherTests
{
    [Fact]
    public void Hash_verifies_only_the_same_secret()
    {
        var h = PasswordHasher.Hash("senha-forte", 1000);
        // Hash returns the hash, salt and iteration count, and Verify takes them back as separate
        // values.
        Assert.True(PasswordHasher.Verify("senha-forte", h.Hash, h.Salt, h.Iterations));
        Assert.False(PasswordHasher.Verify("senha-Forte", h.Hash, h.Salt, h.Iterations));
        // Each call draws a fresh salt, so hashing the same secret twice gives different salts.
        Assert.NotEqual(h.Salt, PasswordHasher.Hash("senha-forte", 1000).Salt);
    }

    [Fact]
    public void Broken_records_fail_without_throwing()
    {
        var h = PasswordHasher.Hash("senha-forte", 1000);
        // A hash that is not base64, an empty salt and zero iterations each return false.
        Assert.False(PasswordHasher.Verify("senha-forte", "não é base64", h.Salt, h.Iterations));
        Assert.False(PasswordHasher.Verify("senha-forte", h.Hash, "", h.Iterations));
        Assert.False(PasswordHasher.Verify("senha-forte", h.Hash, h.Salt, 0));
    }

    [Theory]
    [InlineData("curta", "A senha precisa ter pelo menos 8 caracteres.")]
    [InlineData(" senha longa", "A senha não pode começar nem terminar com espaço.")]
    [InlineData("12345678", null)]
    public void Problem(string password, string? message) => Assert.Equal(message, PasswordHasher.Problem(password));

    [Fact]
    public void Password_longer_than_128_is_refused() =>
        Assert.Equal("A senha pode ter no máximo 128 caracteres.", PasswordHasher.Problem(new string('a', 129)));
}
