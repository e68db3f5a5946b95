namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A configured local history source changed between its metadata check and its
/// stream opening. <see cref="SourceLabel"/> names the source.
/// </summary>
public sealed class HistorySourceChangedException(string label)
    : IOException($"A local history source changed.")
{
    /// <summary>
    /// Carries which source changed, since the message text deliberately names none.
    /// </summary>
    public string SourceLabel { get; } = label;
}
