namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>Whose list a catalog entry was found on. Named, so a typo against a trust level fails
/// to compile rather than falling through a `switch` silently.</summary>
public enum CatalogTrust
{
    /// <summary>
    /// Entries are grouped by whose list they came from; ThirdParty covers every list not named
    /// here.
    /// </summary>
    Anthropic,
    OpenAI,
    ThirdParty
}

/// <summary>What kind of thing an entry is.</summary>
public enum CatalogItemKind
{
    Plugin,
    Skill,
    /// <summary>
    /// An MCP tool server, installed through McpServer routing, not as a plugin or skill.
    /// </summary>
    McpServer
}

/// <summary>How an entry gets onto a machine.</summary>
public enum CatalogInstallMode
{
    /// <summary>Installs as a Claude plugin, into Personal and the open project.</summary>
    ClaudePlugin,

    /// <summary>Installs as a Codex plugin. There is no Codex scope to name, and no CLI route, so
    /// the import names a marketplace and leaves the consent step to Codex. Only this path records
    /// a row for a Codex plugin: the CLI's own cache yields no distinguishable identity.</summary>
    CodexPlugin,

    /// <summary>Fetches the skill folder with git. Needs a repository to name it.</summary>
    CopySkill,

    /// <summary>A plugin with no separate source to copy.</summary>
    ClaudePluginOnly,

    /// <summary>An MCP server. There is no server manager here: Zensavex names the route to a server
    /// that can take it, and the server or the host writes the configuration. The route is
    /// database-less stdio, or remote http or sse, never stdio with a database.</summary>
    McpServer,

    /// <summary>
    /// The entry has no install route, so nothing installs it.
    /// </summary>
    None
}

/// <summary>Where an MCP server speaks to its client. <c>http</c> is Streamable HTTP and <c>sse</c>
/// is its older spelling; the two share a row and differ only in the transport named in the
/// configuration written at install time.</summary>
public enum McpInstallTransport
{
    /// <summary>
    /// Http and Sse share one install row and differ only in the transport written into the
    /// configuration.
    /// </summary>
    Http,
    Sse,
    /// <summary>
    /// Stdio runs the server as a local process, and with it only the database-less route is
    /// offered.
    /// </summary>
    Stdio
}

/// <summary>What a catalog entry's source page says about its overall grading, when there is a grading.</summary>
public enum SkillLicenseKind
{
    /// <summary>MIT, Apache, BSD, third-party marketplace terms, or no grading at all: no caveat.</summary>
    Permissive,

    /// <summary>GPL, AGPL: the code itself may not be combined or redistributed the way a permissive one may.</summary>
    Copyleft,

    /// <summary>A grading stricter than copyleft but looser than proprietary, with conditions rather than a full license posture.</summary>
    SourceAvailable,

    /// <summary>Proprietary, or whatever custom text an entry carries.</summary>
    Proprietary,

    /// <summary>No grading was present to classify against.</summary>
    Unknown
}

/// <summary>Which estimate a number on a card is: an install count, a directory's popularity, or a project's stars.</summary>
public enum CatalogMetricKind
{
    /// <summary>
    /// Each kind is a different estimate, so numbers of different kinds should not be compared or
    /// summed.
    /// </summary>
    ClaudeInstalls,
    DirectoryPopularity,
    GitHubStars
}
