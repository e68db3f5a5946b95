using System.IO;
using Zensavex.Application.Services;
using Zensavex.Domain;

namespace Zensavex.App.Services.AgentSessions;

/// <summary>
/// Locates the newest Claude Code transcript for a worktree: the worktree's project folder, the newest
/// non-empty <c>.jsonl</c> in it by mtime, and the session id from its file name.
/// </summary>
public sealed class ClaudeCodeSessionLocator : IAgentSessionLocator
{
    private readonly string? _projectsRoot;

    public ClaudeCodeSessionLocator() { }

    /// <summary>Test seam: the projects folder, bypassing env and per-worktree resolution.</summary>
    internal ClaudeCodeSessionLocator(string projectsRoot) => _projectsRoot = projectsRoot;

    /// <summary>The kind this locator serves.</summary>
    public string HarnessKind => "claude";

    /// <summary>
    /// The newest non-empty .jsonl in the worktree's project folder, or null when none
    /// exists. mtime, not filename, chooses.
    /// </summary>
    public Task<AgentSessionRef?> FindLatestAsync(string worktreePath, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath))
        {
            return Task.FromResult<AgentSessionRef?>(null);
        }
        return Task.Run(() => Find(worktreePath, claudeConfigDir), cancellationToken);
    }

    private AgentSessionRef? Find(string worktreePath, string? claudeConfigDir)
    {
        try
        {
            // Under the test seam only the dashified worktree name is appended. Otherwise the
            // config-dir override and environment resolution decide the folder.
            var folder = _projectsRoot is not null
                ? System.IO.Path.Combine(_projectsRoot, ClaudePaths.Dashify(worktreePath))
                : ClaudePaths.ProjectDirFor(worktreePath, claudeConfigDir);
            if (!Directory.Exists(folder))
            {
                return null;
            }
            FileInfo? newest = null;
            foreach (var file in Directory.EnumerateFiles(folder, "*.jsonl", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(file);
                // Empty files are skipped because a session that was just created has no records
                // yet. When two files have the same mtime, the first one enumerated stays.
                if (info.Length > 0 && (newest is null || info.LastWriteTimeUtc > newest.LastWriteTimeUtc))
                {
                    newest = info;
                }
            }
            if (newest is null)
            {
                return null;
            }
            var id = System.IO.Path.GetFileNameWithoutExtension(newest.Name);
            // A file named only ".jsonl" has an empty id, so it gives no session.
            return id.Length == 0 ? null : new AgentSessionRef(HarnessKind, id, newest.LastWriteTimeUtc);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
