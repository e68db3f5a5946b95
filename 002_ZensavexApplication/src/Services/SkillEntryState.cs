namespace Zensavex.Application.Services;

/// <summary>Whether a skill entry could be read.</summary>
public enum SkillEntryState
{
    Readable,
    Broken,
    BrokenLink,
    Corrupt,
    AccessDenied,
    UnreadableBroken,
    UnreadableDenied
}
