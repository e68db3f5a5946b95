namespace Zensavex.Domain.Entities;

/// <summary>
/// An agent session the user started with nothing more than a folder — the
/// work-in-progress entry, which belongs to no repository and no branch.
/// </summary>
public class StandaloneSession
{
    /// <summary>Characters of the session id Zensavex names the work-in-progress
    /// folder by — the same eight that name an agent worktree.</summary>
    public const int KeyLength = 8;

    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// The session's key — its id, shortened — which names the folder it runs in.
    /// </summary>
    public required string SessionKey { get; init; }

    /// <summary>
    /// The folder the session runs in: a fresh folder under the standalone
    /// storage, or — for a session started from a repository folder — a
    /// Zensavex-owned link folder that points back at it.
    /// </summary>
    public required string WorkspaceRoot { get; init; }
    public Guid? FolderId { get; init; }
    public string? HarnessKind { get; init; }
    public string? HarnessCommand { get; init; }
    public Guid? ClaudeProfileId { get; init; }
    public string? InitialPrompt { get; init; }

    private string? _displayName;
    public string? DisplayName
    {
        get => _displayName;
        init => _displayName = value;
    }

    private string? _agentTitle;
    public string? AgentTitle
    {
        get => _agentTitle;
        init => _agentTitle = value;
    }

    private string? _resumeSessionId;
    public string? ResumeSessionId
    {
        get => _resumeSessionId;
        init => _resumeSessionId = value;
    }

    public const int MaxDisplayNameLength = 200;
    public const int MaxResumeSessionIdLength = 128;

    /// <summary>The folder name Zensavex chooses for a session — its id, shortened,
    /// since nothing else names it.</summary>
    public static string KeyFor(Guid id) => id.ToString("N")[..KeyLength];

    /// <summary>Whether <paramref name="value"/> has the shape of a folder key.</summary>
    public static bool IsKey(string? value) => value != null
        && value.Length == KeyLength
        && value.All(c => c is (>= 'a' and <= 'f') or (>= '0' and <= '9'));

    /// <summary>
    /// Starts a session in a fresh folder under the standalone storage. The path must end in the
    /// session's own key under a folder named "standalone", or this throws. A blank harness kind is
    /// stored as null, so it reads as no harness chosen.
    /// </summary>
    public static StandaloneSession Start(
        Guid id,
        string workspaceRoot,
        string harnessKind,
        string? harnessCommand,
        Guid? claudeProfileId,
        string? initialPrompt,
        DateTime createdAtUtc)
    {
        var key = CheckIdentity(id, workspaceRoot, "standalone");
        return new StandaloneSession
        {
            Id = id,
            SessionKey = key,
            WorkspaceRoot = workspaceRoot,
            CreatedAt = createdAtUtc,
            HarnessKind = string.IsNullOrWhiteSpace(harnessKind) ? null : harnessKind,
            HarnessCommand = harnessCommand,
            ClaudeProfileId = claudeProfileId,
            InitialPrompt = initialPrompt,
        };
    }

    /// <summary>
    /// Starts a session in a folder that belongs to a repository: the session
    /// runs in a Zensavex-owned link folder that points back at the working tree
    /// — a branch can be switched live, so the link resolves to whatever is
    /// checked out when the session runs.
    /// </summary>
    public static StandaloneSession StartInFolder(
        Guid id,
        Guid folderId,
        string linkPath,
        string harnessKind,
        string? harnessCommand,
        Guid? claudeProfileId,
        string? initialPrompt,
        DateTime createdAtUtc)
    {
        // An empty folder id would leave FolderId set but naming nothing, and RecordResumeSession
        // gates only on FolderId being present.
        if (folderId == Guid.Empty)
            throw new ArgumentException("A folder's session names its folder.", nameof(folderId));

        // Same identity rules as Start, but the link folder must sit under "folder-links" rather
        // than "standalone".
        var key = CheckIdentity(id, linkPath, "folder-links");
        return new StandaloneSession
        {
            Id = id,
            SessionKey = key,
            WorkspaceRoot = linkPath,
            FolderId = folderId,
            CreatedAt = createdAtUtc,
            HarnessKind = string.IsNullOrWhiteSpace(harnessKind) ? null : harnessKind,
            HarnessCommand = harnessCommand,
            ClaudeProfileId = claudeProfileId,
            InitialPrompt = initialPrompt,
        };
    }

    /// <summary>
    /// Checks what the two starts share: the id names something, and the path
    /// is a folder in the storage Zensavex made for sessions — which names it by
    /// the session's own key, the one remote orphan discovery resolves back
    /// to this id.
    /// </summary>
    private static string CheckIdentity(Guid id, string path, string storageName)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("A session needs an id.", nameof(id));
        // A relative path would make the parent-folder check depend on the current directory, so
        // only rooted paths are accepted.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            throw new ArgumentException("A session's folder is identified by its full path.", nameof(path));

        // The key is the first eight hex digits of the id in "N" form. Two sessions whose ids
        // share those eight characters would claim the same folder name.
        var key = KeyFor(id);
        // Without trimming, a trailing separator makes GetFileName return an empty string, and a
        // correct folder would fail the key check.
        var folder = Path.TrimEndingDirectorySeparator(path);
        // The comparison is ordinal, so an upper-case folder name never matches, since KeyFor
        // always yields lower-case hex.
        if (!string.Equals(Path.GetFileName(folder), key, StringComparison.Ordinal))
            throw new ArgumentException("A session's folder is named by the session's own key.", nameof(path));
        // Only the immediate parent's name is checked, so any rooted path ending in
        // ".../standalone/<key>" passes, wherever it lies.
        if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(folder)), storageName, StringComparison.Ordinal))
            throw new ArgumentException("A session's folder lies in the storage of its kind.", nameof(path));
        return key;
    }

    /// <summary>Sets the user's own name for the session; a blank name restores
    /// the predefined one. Returns whether the effective name changed.</summary>
    public bool Rename(string? name)
    {
        // Null, empty and all-whitespace names all clear the user's name. Otherwise the trimmed
        // name is kept, so "  x " and "x" count as the same name.
        var newName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // The limit applies after trimming, so surrounding whitespace never counts toward the 200.
        if (newName != null && newName.Length > MaxDisplayNameLength)
            throw new ArgumentException(
                $"A session's name is at most {MaxDisplayNameLength} characters.", nameof(name));
        if (string.Equals(_displayName, newName, StringComparison.Ordinal)) return false;
        _displayName = newName;
        return true;
    }

    /// <summary>
    /// Records the title the agent gave itself, from its terminal title; the
    /// last one wins. Returns whether it was new.
    /// </summary>
    public bool RecordAgentTitle(string? title)
    {
        // A blank title is ignored rather than clearing the last one, so a title once seen is
        // never erased here.
        if (string.IsNullOrWhiteSpace(title)) return false;
        var trimmed = title.Trim();
        if (string.Equals(_agentTitle, trimmed, StringComparison.Ordinal)) return false;
        _agentTitle = trimmed;
        return true;
    }

    /// <summary>
    /// Records the id the agent named its own session on resume. Only a session
    /// that runs in a Zensavex-owned folder can adopt one, so a worktree's own
    /// resume stays keyed by its branch; and an agent resumes by directory only,
    /// so the id must be of a shape that cannot complete its command line.
    /// Returns whether it was new.
    /// </summary>
    public bool RecordResumeSession(string? sessionId)
    {
        // Only sessions with a FolderId adopt a resume id. A plain standalone session returns
        // false for any value.
        if (FolderId is null || !IsResumeToken(sessionId)) return false;
        // The id is stored as given, untrimmed. IsResumeToken already refuses any whitespace.
        if (string.Equals(_resumeSessionId, sessionId, StringComparison.Ordinal)) return false;
        _resumeSessionId = sessionId;
        return true;
    }

    /// <summary>
    /// Whether an id can cross the line as an argument and still be one. It goes
    /// in double quotes, so whitespace would split it, and a double quote, `%`,
    /// or `$` would read as a substitution where the shell gives to cmd — a
    /// foreign session could otherwise splice into the command Zensavex runs. What
    /// it leaves is the shape every resumable agent's id takes.
    /// </summary>
    public static bool IsResumeToken(string? value) =>
        value is { Length: > 0 and <= MaxResumeSessionIdLength }
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or ':');
}
