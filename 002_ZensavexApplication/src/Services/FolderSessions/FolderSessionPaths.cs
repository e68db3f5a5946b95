namespace Zensavex.Application.Services.FolderSessions;

using System;
using System.IO;
using Zensavex.Domain.Validation;

/// <summary>The same-volume paths for one session; the worktree sits under SessionRoot.WorkspaceRoot.</summary>
internal sealed record FolderSessionPaths(string Key, string SessionRoot, string WorkspaceRoot, string MetadataRoot)
{
    /// <summary>
    /// Manifest, journal and lease lock all sit under MetadataRoot, beside the worktree rather than
    /// inside it.
    /// </summary>
    public string Manifest => Path.Combine(this.MetadataRoot, "manifest.json");
    public string Journal => Path.Combine(this.MetadataRoot, "journal.jsonl");
    public string LeaseLock => Path.Combine(this.MetadataRoot, "lease.lock");

    /// <summary>Who holds the lease (process identity). Metadata only: the lock stays the source of truth.</summary>
    public string LeaseOwner => Path.Combine(this.MetadataRoot, "lease-owner.json");

    /// <summary>Snapshot of the primary's own stray files when a session is created. Frozen once the
    /// session commits, so it survives every later mutation.</summary>
    public string LooseBaseline => Path.Combine(this.MetadataRoot, "loose-baseline.jsonl");
    public string RootGit => Path.Combine(this.MetadataRoot, "root-git");
    public string Recovery => Path.Combine(this.MetadataRoot, "recovery");

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so each apply id gets its own folder under
    /// Recovery.
    /// </summary>
    public string RecoveryFor(Guid applyId) => Path.Combine(this.Recovery, applyId.ToString("N"));

    /// <summary>The worktree path for a user-relative folder path. Rejects anything that could ride over
    /// the boundary, and refuses to materialize a folder named like the worktree's own git metadata.</summary>
    public string WorktreePathFor(string relativePath)
    {
        string? problem = FolderPathRules.Validate(relativePath, allowEmpty: false);

        if (problem != null)
        {
            throw new ArgumentException(problem, nameof(relativePath));
        }

        // Validation alone does not catch backslashes, and on Windows Path.Combine would treat
        // them as separators, so a single part could span several folders.
        if (relativePath.Contains('\\'))
        {
            throw new ArgumentException("The path must be '/'-separated.", nameof(relativePath));
        }

        string[] parts = relativePath.Split('/');

        // Checked per component, so "a/.git/b" is refused as well as a leading ".git"; a worktree
        // folder by that name would be taken for the repository's own metadata.
        if (Array.Exists(parts, FolderPathRules.IsGitReservedComponent))
        {
            throw new ArgumentException(
                "A repository can't sit inside a folder named like .git.", nameof(relativePath));
        }

        string path = this.WorkspaceRoot;

        // Combining part by part keeps each component a plain child of WorkspaceRoot; for example
        // "docs/notes" becomes WorkspaceRoot/docs/notes.
        foreach (string part in parts)
        {
            path = Path.Combine(path, part);
        }

        return path;
    }

    /// <summary>Git's ceiling during session creation: stops discovery from climbing into an enclosing
    /// repository. Session creation always starts at <c>git init</c>; on resume the root repositories
    /// exist and no discovery starts at the session root, so no ceiling is needed then.</summary>
    public string GitCeiling => this.SessionRoot;
}
