/*
 * Two positional records hold display data: toggles grouped by screen, and access event rows.
 */
namespace JaltaBex.App.ViewModels;

public sealed record PermissionGroup(string Screen, IReadOnlyList<PermissionToggle> Items);
public sealed record AccessEventRow(string When, string What, string Login, string Detail, bool IsProblem);
