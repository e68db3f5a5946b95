namespace Zensavex.Domain.Enums;

public enum ProviderHint
{
    /// <summary>
    /// Probe <c>/managed_versions</c> to discover whether the URL is GitHub Enterprise
    /// or not. The probe result is cached via WellKnownEntry.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// Unknown is zero, so a hint that was never set triggers the probe described above.
    /// </summary>
    GitHub = 1,
    GitLab = 2,
    AzureDevOps = 3
}
