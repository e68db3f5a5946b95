namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// Label shown beside a project development-environment proposal.
/// </summary>
/// <param name="Kind">Machine-readable source marker.</param>
/// <param name="Name">User-visible factory or source name.</param>
public sealed record OnboardingSourceBadge(string Kind, string Name);
