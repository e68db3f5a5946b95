/*
 * Declares login-shell readiness states and the outcomes of an HTTP read.
 */
namespace Zensavex.App.Services.Telemetry;

public enum LoginShellState { NotApplicable, Pending, Ready, Failed }
internal enum HttpReadOutcome { Ok, Malformed, TooLarge, Abandon }
