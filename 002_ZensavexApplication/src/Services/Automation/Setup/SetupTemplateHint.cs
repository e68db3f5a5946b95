namespace Zensavex.Application.Services.Automation.Setup;

/// A structured fact about the recommended template.
public sealed record SetupTemplateHint(string Field, string Value, string Source);
