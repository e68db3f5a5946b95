namespace Zensavex.Domain.FolderSessions;

public enum LinkTargetSafety
{
    /// <summary>Absolute and inside the folder root.</summary>
    InsideRoot = 0,

    /// <summary>Absolute but points outside — never followed, never resolved.</summary>
    EscapesRoot = 1
}
