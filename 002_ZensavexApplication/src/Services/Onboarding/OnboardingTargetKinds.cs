/*
 * Defines the three setup target kind strings and ordinal, case-sensitive checks against them.
 * Null counts as neither known nor none, so "Folder" fails IsKnown.
 */
namespace Zensavex.Application.Services.Onboarding;

public static class OnboardingTargetKinds
{
    public const string Repository = "repository";
    public const string Folder = "folder";
    public const string None = "none";

    public static bool IsKnown(string? kind) =>
        string.Equals(kind, Repository, StringComparison.Ordinal)
        || string.Equals(kind, Folder, StringComparison.Ordinal)
        || string.Equals(kind, None, StringComparison.Ordinal);

    public static bool IsNone(string? kind) =>
        string.Equals(kind, None, StringComparison.Ordinal);
}
