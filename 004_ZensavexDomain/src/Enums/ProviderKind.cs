namespace Zensavex.Domain.Enums;

public enum ProviderKind
{
    /// <summary>
    /// The order differs from ProviderHint: GitLab and AzureDevOps swap numbers, so the two enums
    /// must not be cast into each other.
    /// </summary>
    GitHub = 1,
    AzureDevOps = 2,
    GitLab = 3,
    Jira = 4,
    Linear = 5,
    YouTrack = 6,
    // Read by the GUI's inbox filter rows (Gitea/Forgejo hosts); no provider of theirs is built.
    Forgejo = 7,
    GiteaForgejoHost = 8
}
