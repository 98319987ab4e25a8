/*
 * Checks Permissions.Normalize on key lists. Keys are matched regardless of case, unknown keys and
 * duplicates are dropped, and the result follows the catalogue's order rather than the input's.
 */
using JaltaBex.Core.Access;
using Xunit;

namespace JaltaBex.Tests.Core;

public class PermissionsTests
{
    [Fact]
    public void Normalize_adds_view_keys_drops_unknown_and_duplicates_in_catalogue_order() =>
        Assert.Equal(new[] { "aovivo.ver", "grade.ver", "grade.editar", "logs.ver" },
            Permissions.Normalize(["logs.ver", "grade.editar", "x", "GRADE.VER", "grade.editar", "aovivo.ver"]));

    [Fact]
    public void Key_of_a_screen_without_view_stands_alone() =>
        Assert.Equal(new[] { Permissions.UsersManage }, Permissions.Normalize([Permissions.UsersManage]));
}
