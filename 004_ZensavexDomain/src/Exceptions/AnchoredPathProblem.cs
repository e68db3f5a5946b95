namespace Zensavex.Domain.Exceptions;

public enum AnchoredPathProblem
{
    /// <summary>Contains a separator, is empty, or names a reserved entry.</summary>
    InvalidName,

    /// <summary>An inspected ancestor is a link rather than a directory.</summary>
    LinkOnPath,

    /// <summary>An inspected component exists but is not a directory.</summary>
    NotADirectoryOnPath,

    /// <summary>The folder can no longer be opened.</summary>
    RootMissing,

    /// <summary>
    /// The folder's identity no longer matches. Raised only when a method was
    /// handed an expected identity to check against.
    /// </summary>
    RootMoved,

    /// <summary>The operating system refused this component.</summary>
    AccessDenied,

    /// <summary>The component is not a regular file.</summary>
    NotAFile,

    /// <summary>Nothing exists at the path.</summary>
    Missing,

    /// <summary>Not supported on this platform.</summary>
    Unsupported,

    /// <summary>Any other operating system failure.</summary>
    IoFailure,

    /// <summary>A directory deletion found something inside.</summary>
    NotEmpty
}
