namespace Zensavex.Application.Services.Automation.Setup;

public static class HistorySources
{
    /// <summary>
    /// Source ids are matched as written.
    /// </summary>
    public const string Claude = "claude";
    public const string Codex = "codex";
}

// The product-facing scope; the adapter maps it to its concrete storage key/prefix internally.
public enum HistoryProjectScope
{
    /// <summary>
    /// The adapter maps each scope to its own storage key.
    /// </summary>
    Repository,
    Remote,
    Folder,
    Home,
    Scratch,
}

// Text transfer only. Operational failure is metadata only.
public interface IAgentHistoryReader
{
    // Opens and closes within this call — retained through nothing.
    Task<HistoryReadSnapshot> OpenAsync(HistoryReadRequest request, CancellationToken cancellationToken);
}
