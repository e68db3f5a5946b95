namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Same failures as HeadlessModelFailure, plus Interrupted; there is no None value.
/// </summary>
public enum SetupFailureKind { CliMissing, NotLoggedIn, Timeout, BadOutput, Failed, Interrupted }
