namespace Zensavex.Domain.Exceptions;

/// <summary>
/// A path could not be carried out under its root anchor — the checkout looks behind the
/// process's back, and Zensavex refuses rather than reporting a location as settled (see the
/// file-identity safeguards).
/// </summary>
/// <remarks>
/// Deliberately <see cref="System.IO.IOException"/>, not an access failure: the sessions code
/// reacts to a typed access failure by presenting a private-access recovery panel, which is
/// exactly wrong for a folder that moved or an object that changed between observation and use.
/// A vanished path looks the same as one in a missing parent — both arrive as "nothing there"
/// — which is why <see cref="AnchoredPathProblem.Missing"/> exists: a routine re-observation
/// during a change can report exactly that, and a caller must catch it as an ordinary absence,
/// never as root trouble.
/// </remarks>
public class AnchoredPathException(
    string relativePath, AnchoredPathProblem problem, int nativeError = 0) : IOException(MessageFor(problem))
{
    /// <summary>
    /// The path relative to the anchored root.
    /// </summary>
    public string RelativePath { get; } = relativePath;

    /// <summary>The classified failure.</summary>
    public AnchoredPathProblem Problem { get; } = problem;

    /// <summary>The raw operating-system code behind it, or zero.</summary>
    public int NativeError { get; } = nativeError;

    /// <summary>
    /// The sentence shown for each classified failure.
    /// </summary>
    private static string MessageFor(AnchoredPathProblem problem) => problem switch
    {
        AnchoredPathProblem.InvalidName => "The name can't be used safely in this folder.",
        AnchoredPathProblem.LinkOnPath => "A folder on the way is a link, and Zensavex never follows one.",
        AnchoredPathProblem.NotADirectoryOnPath => "Something on the way is not a folder.",
        AnchoredPathProblem.RootMissing => "The folder no longer exists.",
        AnchoredPathProblem.RootMoved => "The folder was moved, renamed or replaced.",
        AnchoredPathProblem.AccessDenied => "Access to the path was denied.",
        AnchoredPathProblem.NotAFile => "The entry is not a regular file.",
        AnchoredPathProblem.Missing => "Nothing is there.",
        AnchoredPathProblem.Unsupported => "Zensavex can't do this safely on this volume.",
        AnchoredPathProblem.NotEmpty => "The folder is not empty.",
        _ => "The filesystem refused the operation.",
    };
}

/// <summary>
/// A file's identity changed between when Zensavex passed its security check and when a write was
/// issued — the write is refused rather than landing on an object nobody vetted (the owner's
/// earlier criterion: re-check and refuse, never silently adapt).
/// </summary>
public class AnchoredTargetChangedException(string relativePath)
    : IOException("The file changed since Zensavex last looked at it.")
{
    /// <summary>The path relative to the anchored root, every canonical component spelled exactly.</summary>
    public string RelativePath { get; } = relativePath;
}

/// <summary>
/// A caller re-wrote a file from the content it claims to keep — and the file holds something
/// else. The ONE failure a folder session's keep-session-changes may tolerate: the user edited the
/// original folder in the middle of the revert, so Revert reports Conflicted instead of keeping
/// the folder session forever. A type (not a message) so the shared init sequence can tell it
/// apart from every true failure — which
/// stay fatal — without string matching.
/// </summary>
public class AnchoredContentMismatchException(string relativePath)
    : IOException("The content to write is not the content Zensavex checked.")
{
    /// <summary>The path relative to the anchored root, every canonical component spelled exactly.</summary>
    public string RelativePath { get; } = relativePath;
}
