namespace Zensavex.Git
{
    /// <summary>
    /// The semantic kind of a git-run failure.
    /// </summary>
    public enum GitFailureKind
    {
        /// <summary>
        /// Callers branch on these; Failed covers causes not matched by others.
        /// </summary>
        NotARepository, GitNotFound, Timeout, DubiousOwnership, AccessDenied, NotAWorkTree, Failed
    }
}
