/*
 * Counts and error messages returned by a multi-RUT account assignment.
 */
namespace Solvedex.Desktop.ViewModels;

public sealed record SirePartyAccountsResult(int Saved, int AlreadyHad, int RowsUpdated, IReadOnlyList<string> Errors);
