namespace Zensavex.Domain.Exceptions;

/// <summary>
/// The vocabulary of why a held anchor refused to operate, mirrored over the `AnchoredIoException.Problem`
/// responses property so any caller sees the same eleven meanings the adapter chose — not just
/// `LooseConflictReason` values, which is how a react-hook write surfaced a raw .NET IO message to the user
/// while a fence address produced a clean Conflict.
/// </summary>
public enum AnchoredPathProblem
{
    /// <summary>
    /// InvalidName is zero, so an unset problem reads as an invalid name; set it explicitly. The
    /// values are meant to match the eleven meanings the adapter reports.
    /// </summary>
    InvalidName = 0,
    LinkOnPath = 1,
    NotADirectoryOnPath = 2,
    RootMissing = 3,
    RootMoved = 4,
    AccessDenied = 5,
    NotAFile = 6,
    Missing = 7,
    Unsupported = 8,
    IoFailure = 9,
    NotEmpty = 10,
}
