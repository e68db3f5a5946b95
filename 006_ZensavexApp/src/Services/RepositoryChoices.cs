/*
 * Three positional records, each carrying one boolean choice, compared by value.
 */
namespace Zensavex.App.Services;

public record RepositoryRemoveChoice(bool DeleteFolder);
public record InsideRepositoryChoice(bool UseAsFolder);
public record GenerateTitleChoice(bool DontAskAgain);
