namespace Zensavex.Application.Services.Automation.Format;

public sealed record WorkflowOutputField(string Name, string Type, bool Optional = false)
{
    /// <summary>
    /// The field's dictionary key. An optional field uses a <c>?</c> suffix.
    /// </summary>
    public string Key => Optional ? Name + "?" : Name;
}
