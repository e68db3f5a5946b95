namespace Zensavex.Application.Services.Automation.Setup;

public enum SetupMessageKind
{
    /// <summary>
    /// Who wrote a transcript message; Local marks one the tool added.
    /// </summary>
    User,
    Assistant,
    Local,
    /// <summary>
    /// A line the session writes while it works (System, Status), the user's own line as the
    /// transcript shows it (Mine) and the block that lists ideas for review (InteractiveReview).
    /// </summary>
    System,
    Status,
    /// <summary>The user's own line: the name the prompt builder reads for <see cref="User"/>.</summary>
    Mine = User,
    InteractiveReview,
}
