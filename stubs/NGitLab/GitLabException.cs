// Stand-in for NGitLab's NGitLab.GitLabException (package NGitLab, not served here): the error a
// GitLab REST call answered with, carrying its HTTP status.
using System.Net;

namespace NGitLab;

public class GitLabException : Exception
{
    public GitLabException() { }

    public GitLabException(string message) : base(message) { }

    public GitLabException(string message, Exception? innerException) : base(message, innerException) { }

    /// <summary>The HTTP status GitLab answered with.</summary>
    public HttpStatusCode StatusCode { get; set; }

    /// <summary>GitLab's own error text from the answer body, when it gave one.</summary>
    public string? ErrorMessage { get; set; }
}
