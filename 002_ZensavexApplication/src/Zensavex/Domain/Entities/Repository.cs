using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Entities
{
    /// <summary>
    /// A known Git repository that Zensavex manages.
    /// </summary>
    public sealed class Repository
    {
        /// <summary>
        /// Primary key; other services look repositories up by this value, so it stays fixed once
        /// stored.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Absolute path to the repository's common git directory. For a bare repository this is
        /// the repository itself and no primary worktree exists.
        /// </summary>
        public string CanonicalPath { get; set; } = null!;

        /// <summary>
        /// When true, CanonicalPath is itself the repository and display names are derived
        /// differently.
        /// </summary>
        public bool IsBare { get; set; }

        /// <summary>
        /// Null when no default branch has been recorded.
        /// </summary>
        public string? DefaultBranch { get; set; }

        /// <summary>
        /// New repositories start Active unless set otherwise.
        /// </summary>
        public RepositoryStatus Status { get; set; } = RepositoryStatus.Active;

        /// <summary>Provider detected from the remotes at discovery time. Recomputable.</summary>
        public ProviderHint ProviderHint { get; set; } = ProviderHint.Unknown;

        /// <summary>
        /// JSON array of <c>{name, fetchUrl, pushUrl}</c> objects for the repository's remotes.
        /// Recomputable; <c>git remote -v</c> is the source of truth.
        /// </summary>
        public string RemotesJson { get; set; } = "[]";

        /// <summary>
        /// Repo-level <c>core.hooksPath</c> value, or <c>null</c> when unset. Recomputable.
        /// </summary>
        public string? HooksPath { get; set; }

        /// <summary>
        /// JSON array grouping worktrees by repository origin (remote). Recomputable.
        /// </summary>
        public string MonitorOriginGroupsJson { get; set; } = "[]";

        /// <summary>
        /// New repositories start Visible; this does not remove the row or any worktree.
        /// </summary>
        public RepositoryVisibility Visibility { get; set; } = RepositoryVisibility.Visible;

        /// <summary>
        /// Set once when the repository enters the catalog and shown in the repository list.
        /// </summary>
        public DateTime AddedAt { get; set; }

        /// <summary>
        /// Reported in the repository list as the last time the repository was seen.
        /// </summary>
        public DateTime LastSeenAt { get; set; }

        /// <summary>
        /// UTC stamp of the most recent restart-worthy agent event in this repo, or
        /// <c>null</c> when the repo has never seen one. Denormalised from the MAX of
        /// <c>Worktree.LastAgentActivityAt</c>; kept in sync by
        /// <see cref="Application.Services.IAgentRestartMarkerStore"/> after marker and
        /// acknowledgement updates.
        /// </summary>
        public DateTime? LastAgentActivityAt { get; set; }

        /// <summary>
        /// Starts as an empty JSON object so readers never meet a null value.
        /// </summary>
        public string MetadataJson { get; set; } = "{}";

        /// <summary>
        /// Loaded only when a query includes it; deletion includes it so worktree folders can be
        /// found.
        /// </summary>
        public List<Worktree> Worktrees { get; set; } = [];
    }
}
