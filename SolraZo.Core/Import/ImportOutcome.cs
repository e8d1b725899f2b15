/*
 * Holds what an import reports: counts, file names and error messages.
 */
namespace SolraZo.Core.Import;

/// <summary>
/// PasswordsKept is zero unless a caller passes it.
/// </summary>
public sealed record ImportOutcome(int Imported, int PasswordsSaved,
	int PasswordsNotSaved, IReadOnlyList<string> Files, IReadOnlyList<string> Errors,
	int PasswordsKept = 0);
