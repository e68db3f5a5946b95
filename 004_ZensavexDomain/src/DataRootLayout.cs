namespace Zensavex.Domain;

/// <summary>
/// The relative layout of the Zensavex data root (spec §3.1) — one place for the
/// path arithmetic the Windows, macOS, and Avalonia hosts all did independently.
/// Pure segment arithmetic, no filesystem access: callers create what they need.
/// </summary>
/// <remarks>
/// Per-OS defaults: Windows <c>%APPDATA%\zensavex</c>, macOS
/// <c>~/Library/Application Support/zensavex</c>, with a <c>ZENSAVEX_DATA_DIR</c>
/// override that any host's data-root resolver applies on top of its own
/// default (Mac: let-files-go-mac doc 04 §7).
/// </remarks>
public static class DataRootLayout
{
    /// <summary>The running binaries' / daemon sidecars' own logs.</summary>
    public static string Logs(string dataRoot) => Path.Combine(dataRoot, "logs");

    /// <summary>Diagnostic data: event store, captured sessions, crash reports.</summary>
    public static string Diagnostics(string dataRoot) =>
        Path.Combine(dataRoot, "diagnostics");

    /// <summary>The typed-event store.</summary>
    public static string Events(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "events");

    /// <summary>Captured CLI session files.</summary>
    public static string Sessions(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "sessions");

    /// <summary>Crash reports.</summary>
    public static string Crashes(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "crashes");

    /// <summary>
    /// The report-staging location (spec §4.4) the user reviews before
    /// sending a diagnostics bundle.
    /// </summary>
    public static string ReportStaging(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "reports");

    /// <summary>
    /// Where the scrub literals (computer hostname, user name — doc 02 §2) are
    /// resolved once and cached (doc 03 §3.1).
    /// </summary>
    public static string ScrubLiteralCache(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "scrub-literals.json");

    /// <summary>The shared sent-bundle journal (spec §4.6).</summary>
    public static string SentJournal(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "sent.jsonl");

    /// <summary>The daemon's durable intake state (let-files-go-mac doc 04 §4.2).</summary>
    public static string IntakeState(string dataRoot) =>
        Path.Combine(Diagnostics(dataRoot), "intake.json");

    /// <summary>Downloaded catalog cache (catalog spec §4.2).</summary>
    public static string Catalog(string dataRoot) =>
        Path.Combine(dataRoot, "catalog");

    /// <summary>
    /// One source's cached balance + tokens. <paramref name="source"/> is the
    /// host-validated id (cache file name), never a path.
    /// </summary>
    public static string CatalogSource(string dataRoot, string source) =>
        Path.Combine(Catalog(dataRoot), $"{source}.json");

    /// <summary>The refresh-installed package receipt.</summary>
    public static string CatalogInstalled(string dataRoot) =>
        Path.Combine(Catalog(dataRoot), "installed.json");

    /// <summary>Install-then-rename staging; startup cleanup sweeps orphans here.</summary>
    public static string CatalogStaging(string dataRoot) =>
        Path.Combine(Catalog(dataRoot), "staging");

    /// <summary>Folder-session bookmarks (sidebar persistence, cwd spec §0.1).</summary>
    public static string FolderSessions(string dataRoot) =>
        Path.Combine(dataRoot, "folder-sessions");

    /// <summary>Automation durable state root.</summary>
    public static string Automation(string dataRoot) =>
        Path.Combine(dataRoot, "automation");

    /// <summary>Workflow definitions and their workflow-local scripts.</summary>
    public static string AutomationWorkflows(string dataRoot) =>
        Path.Combine(Automation(dataRoot), "workflows");

    /// <summary>Template-source manifests and vendored template bundles.</summary>
    public static string AutomationTemplateSources(string dataRoot) =>
        Path.Combine(Automation(dataRoot), "template-sources");

    /// <summary>Standalone sessions: a folder of their own per session, under "standalone".</summary>
    public static string Standalone(string dataRoot) =>
        Path.Combine(dataRoot, "standalone");

    /// <summary>A folder's sessions: one Zensavex-owned link per session, under "folder-links".</summary>
    public static string FolderLinks(string dataRoot) =>
        Path.Combine(dataRoot, "folder-links");
}
