namespace Zensavex.App.ViewModels;

/// <summary>
/// One key written to the global or the repository's config file, so other
/// settings sections showing that key can refresh without waiting for a
/// file-watcher event.
/// </summary>
public sealed record GitConfigWrite(bool Global, string Key, string Value);
