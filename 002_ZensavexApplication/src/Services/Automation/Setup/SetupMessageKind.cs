namespace Zensavex.Application.Services.Automation.Setup;

public enum SetupMessageKind
{
    /// <summary>
    /// Who wrote a transcript message; Local marks one the tool added.
    /// </summary>
    User,
    Assistant,
    Local,
}
