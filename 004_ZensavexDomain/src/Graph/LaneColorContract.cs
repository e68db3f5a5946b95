namespace Zensavex.Domain.Graph;

/// <summary>
/// The shape lane colours take. A lane's colour is picked with a modulo, so a
/// third colour family without colours to go with it would wrap back onto one
/// of the two — correct against Count, silently wrong against the view.
/// </summary>
public static class LaneColorContract
{
    /// <summary>
    /// Distinct stroke colours. One element per lane colour guarantees no
    /// modulo wrap reaches the view.
    /// </summary>
    public const int Count = 8;
}
