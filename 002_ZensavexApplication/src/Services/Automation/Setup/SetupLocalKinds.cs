namespace Zensavex.Application.Services.Automation.Setup;

// A small transcript marks what the owner did with local elements: save changed provenance,
// check passed, generated local work opened, package repository handed in, source located.
public static class SetupLocalKinds
{
    /// <summary>
    /// Transcript values are persisted and matched as written.
    /// </summary>
    public const string History = "history";
    public const string Changed = "changed";
    public const string Checked = "checked";
    public const string Opened = "opened";
    public const string Saved = "saved";
    public const string Stopped = "stopped";
    /// <summary>
    /// A plain note rather than an action on a local element.
    /// </summary>
    public const string Info = "info";
}
