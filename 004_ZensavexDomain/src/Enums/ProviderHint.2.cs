namespace Zensavex.Domain.Enums;

/// <summary>Read-only host clue (1.9.0 catalog v2) — <see cref="Unknown"/> is the normal answer; never a write authority.</summary>
public enum ProviderHint
{
    /// <summary>
    /// Unknown is zero, so a default value carries no host claim.
    /// </summary>
    Unknown = 0,
    GitHub = 1,
    GitLab = 2,
    AzureDevOps = 3,
}
