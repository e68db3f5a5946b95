namespace Zensavex.Application.Services;

/// <summary>Outcome of moving a path to the system trash.</summary>
public enum TrashOutcome
{
    Trashed,
    Moved,
    NoTrashOnVolume,
    Failed
}
